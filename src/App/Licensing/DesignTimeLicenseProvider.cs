/*
 * Builds a machine key string under a shared lock by running six steps in a fixed order. At each
 * step, a flag decides what gets hashed with MD5 over UTF-16 bytes. When the flag is set, the step
 * hashes the output of its own helper method. When it is clear, the step hashes the key built so
 * far. Either way, the step appends two formatted hash bytes and usually a separator. All format
 * strings and separators are read from PayloadLoader.PayloadLoader2.ReadPayloadText by offset, so
 * the result depends on both the flag combination and that payload.
 */
using System.ComponentModel;
using System.Management;
using System.Security.Cryptography;
using System.Text;
namespace App.Licensing
{
	internal partial class DesignTimeLicenseProvider : LicenseProvider
	{
		internal static string ComputeFingerprint(bool useSecond, bool useThird, bool useFourth, bool useFifth, bool useFirst, bool useSixth)
		{
			// HashLock serializes every caller of this method; the MD5 instance is created fresh
			// inside the lock on each call.
			object obj = HashLock;
			string machineKey;
			lock (obj)
			{
				machineKey = "";
				MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
				// The first step is controlled by useFirst, which is the fifth parameter, so the
				// processing order does not match the parameter order and callers must pass flags
				// by position with care.
				if (useFirst)
				{
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(ePQUGxonF()));
					machineKey = hash[3].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11516));
					machineKey = machineKey + hash[11].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11524)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11532);
				}
				else
				{
					// Without the first source, the key starts as fixed payload text, so the later
					// fallback steps hash that text rather than an empty string.
					machineKey = PayloadLoader.PayloadLoader2.ReadPayloadText(11538);
				}
				if (useSecond)
				{
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(eLMwt5vey()));
					machineKey += hash[3].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11552));
					machineKey = machineKey + hash[11].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11560)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11568);
				}
				else
				{
					// The fallback hashes the accumulated key, so a skipped source still changes
					// the result in a fixed way that depends on all earlier steps; it takes bytes
					// 6 and 7 instead of the 3 and 11 used when the source is present.
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(machineKey));
					machineKey += hash[6].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11574));
					machineKey = machineKey + hash[7].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11582)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11590);
				}
				if (useThird)
				{
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(enKBR9Udc()));
					machineKey += hash[3].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11596));
					machineKey = machineKey + hash[11].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11604)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11612);
				}
				else
				{
					// This fallback also chains on the key so far, but picks bytes 15 and 7.
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(machineKey));
					machineKey += hash[15].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11618));
					machineKey = machineKey + hash[7].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11626)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11634);
				}
				if (useFourth)
				{
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(eqLyDTbUJ()));
					machineKey += hash[3].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11640));
					machineKey = machineKey + hash[11].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11648)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11656);
				}
				else
				{
					// This fallback chains the same way, using bytes 2 and 14.
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(machineKey));
					machineKey += hash[2].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11662));
					machineKey = machineKey + hash[14].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11670)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11678);
				}
				if (useFifth)
				{
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(ekdtyuCL5()));
					machineKey += hash[3].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11684));
					machineKey = machineKey + hash[11].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11692)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11700);
				}
				else
				{
					// This fallback chains the same way, using bytes 1 and 9.
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(machineKey));
					machineKey += hash[1].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11706));
					machineKey = machineKey + hash[9].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11714)) + PayloadLoader.PayloadLoader2.ReadPayloadText(11722);
				}
				if (useSixth)
				{
					// The last step appends no trailing separator, unlike the five steps before
					// it.
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(ewJVBolXF()));
					machineKey += hash[3].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11728));
					machineKey += hash[11].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11736));
				}
				else
				{
					byte[] hash = mD5CryptoServiceProvider.ComputeHash(Encoding.Unicode.GetBytes(machineKey));
					machineKey += hash[6].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11744));
					machineKey += hash[8].ToString(PayloadLoader.PayloadLoader2.ReadPayloadText(11752));
				}
				// Every call runs all six steps, so the key always holds twelve formatted
				// hash-byte fields, two per step.
				return machineKey;
			}
		}
	}
}
