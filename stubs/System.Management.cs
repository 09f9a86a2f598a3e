// Stand-in for WMI (System.Management), for which Mono's build only throws
// NotImplementedException. It answers the six class and property pairs that the licence provider
// reads, from this machine's own data; a value the machine doesn't have gives no instance.
namespace System.Management
{
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;

	public class ManagementClass
	{
		private readonly string path;

		public ManagementClass(string path)
		{
			this.path = path;
		}

		public ManagementObjectCollection GetInstances()
		{
			switch (path)
			{
				case "Win32_Processor":
					return Collect("ProcessorId", new[] { ProcessorId() });
				case "Win32_BIOS":
					return Collect("SerialNumber", new[] { ReadFile("/sys/class/dmi/id/product_serial") });
				case "Win32_BaseBoard":
					return Collect("SerialNumber", new[] { ReadFile("/sys/class/dmi/id/board_serial") });
				case "Win32_DiskDrive":
					return Collect("SerialNumber", Entries("/sys/block").Select(d => ReadFile(d + "/device/serial") ?? ReadFile(d + "/serial")));
				case "Win32_VideoController":
					return Collect("Name", Entries("/sys/class/drm").Where(c => Regex.IsMatch(Path.GetFileName(c), @"^card\d+$"))
						.Select(c => ReadFile(c + "/device/vendor") + " " + ReadFile(c + "/device/device")));
				case "Win32_NetworkAdapterConfiguration":
					return Collect("MACAddress", Entries("/sys/class/net").Select(n => ReadFile(n + "/address"))
						.Where(a => a != "00:00:00:00:00:00").Select(a => a == null ? null : a.ToUpperInvariant()));
			}
			// A class name outside the six gives an empty collection here, whereas WMI raises a
			// ManagementException for an invalid class.
			return Collect(null, new string[0]);
		}

		// The first processor's vendor, family, model and stepping from /proc/cpuinfo.
		private static string ProcessorId()
		{
			string cpuInfo = ReadFile("/proc/cpuinfo");
			if (cpuInfo == null)
				return null;
			string firstProcessor = cpuInfo.Split(new[] { "\n\n" }, StringSplitOptions.None)[0];
			IEnumerable<string> values = Regex.Matches(firstProcessor, @"^(vendor_id|cpu family|model|stepping)\s*:\s*(.*)$", RegexOptions.Multiline)
				.Cast<Match>().Select(m => m.Groups[2].Value.Trim());
			return string.Join(" ", values);
		}

		private static ManagementObjectCollection Collect(string propertyName, IEnumerable<string> values)
		{
			return new ManagementObjectCollection(values.Where(v => !string.IsNullOrWhiteSpace(v))
				.Select(v => new ManagementBaseObject(propertyName, v)).ToList());
		}

		private static IEnumerable<string> Entries(string folder)
		{
			return Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).OrderBy(e => e, StringComparer.Ordinal) : Enumerable.Empty<string>();
		}

		private static string ReadFile(string file)
		{
			try
			{
				return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return null;
			}
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementBaseObject> instances;

		internal ManagementObjectCollection(List<ManagementBaseObject> instances)
		{
			this.instances = instances;
		}

		public IEnumerator GetEnumerator()
		{
			return instances.GetEnumerator();
		}
	}

	public class ManagementBaseObject
	{
		private readonly string propertyName;
		private readonly string value;

		internal ManagementBaseObject(string propertyName, string value)
		{
			this.propertyName = propertyName;
			this.value = value;
		}

		public object this[string propertyName]
		{
			// A property name other than the one this object holds gives null here, unlike
			// System.Management, which throws a ManagementException for a property that is not
			// found.
			get { return propertyName == this.propertyName ? value : null; }
		}
	}
}
