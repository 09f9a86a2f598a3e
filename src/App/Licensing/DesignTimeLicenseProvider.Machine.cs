using System;
using System.ComponentModel;
using System.Management;
namespace App.Licensing
{
	internal partial class DesignTimeLicenseProvider
	{
		/// <summary>
		/// Serialises ComputeFingerprint.
		/// </summary>
		private static readonly object HashLock = new object();

		/// <summary>
		/// Grants a license only when the key saved for the type is this machine's fingerprint with
		/// every section on.
		/// </summary>
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			string savedKey = context.GetSavedLicenseKey(type, null);
			if (savedKey != null && savedKey == ComputeFingerprint(true, true, true, true, true, true))
			{
				return new MachineLicense(savedKey);
			}
			if (allowExceptions)
			{
				throw new LicenseException(type, instance);
			}
			return null;
		}

		/// <summary>
		/// The processor id.
		/// </summary>
		private static string ePQUGxonF()
		{
			return ReadWmi("Win32_Processor", "ProcessorId");
		}

		/// <summary>
		/// The BIOS serial number.
		/// </summary>
		private static string eLMwt5vey()
		{
			return ReadWmi("Win32_BIOS", "SerialNumber");
		}

		/// <summary>
		/// The base board serial number.
		/// </summary>
		private static string enKBR9Udc()
		{
			return ReadWmi("Win32_BaseBoard", "SerialNumber");
		}

		/// <summary>
		/// The disk's serial number.
		/// </summary>
		private static string eqLyDTbUJ()
		{
			return ReadWmi("Win32_DiskDrive", "SerialNumber");
		}

		/// <summary>
		/// The video controller's name.
		/// </summary>
		private static string ekdtyuCL5()
		{
			return ReadWmi("Win32_VideoController", "Name");
		}

		/// <summary>
		/// The MAC address of the first network adapter that has one.
		/// </summary>
		private static string ewJVBolXF()
		{
			return ReadWmi("Win32_NetworkAdapterConfiguration", "MACAddress");
		}

		/// <summary>
		/// The first value that WMI gives for the property, or an empty string.
		/// </summary>
		private static string ReadWmi(string className, string propertyName)
		{
			foreach (ManagementBaseObject managementObject in new ManagementClass(className).GetInstances())
			{
				object value = managementObject[propertyName];
				if (value != null && value.ToString().Length > 0)
				{
					return value.ToString();
				}
			}
			return string.Empty;
		}

		private sealed class MachineLicense : License
		{
			private readonly string licenseKey;

			public MachineLicense(string licenseKey)
			{
				this.licenseKey = licenseKey;
			}

			public override string LicenseKey
			{
				get { return licenseKey; }
			}

			public override void Dispose()
			{
			}
		}
	}
}
