/*
 * Produces a six-group machine key from hardware values, and also answers user messages and
 * assembly details. Each ComputeKey method takes CacheLock and then works one of two ways. Either
 * it rebuilds the key through BuildKeyFromSegments from a stored key of at least 29 characters, or
 * it hashes hardware values group by group. A group whose flag is off is filled from a hash of the
 * key text built so far, so every flag combination yields the same layout. The three variants
 * differ only in the stored field they read and in which address readers feed the third and fifth
 * groups. ComputeKeyForVariant chooses between the second and third variants by comparing two
 * resource strings.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Resources;

namespace Licensing
{
	internal partial class ComponentLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// Returns the text of one assembly attribute chosen by attributeType. typeof(Version)
		/// instead yields the assembly version with resource strings 4992 and 4996 removed, and
		/// typeof(string) yields the assembly's simple name. A missing attribute makes the [0]
		/// index throw, which returns an empty string; any type not listed also returns an empty
		/// string.
		/// </summary>
		private string GetAssemblyAttribute(Assembly assembly, Type attributeType)
		{
			try
			{
				if (attributeType == typeof(AssemblyCompanyAttribute))
				{
					return ((AssemblyCompanyAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0]).Company.ToString();
				}
				if (attributeType == typeof(AssemblyCopyrightAttribute))
				{
					return ((AssemblyCopyrightAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0]).Copyright.ToString();
				}
				if (attributeType == typeof(AssemblyDescriptionAttribute))
				{
					return ((AssemblyDescriptionAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0]).Description.ToString();
				}
				if (attributeType == typeof(AssemblyProductAttribute))
				{
					return ((AssemblyProductAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0]).Product.ToString();
				}
				if (attributeType == typeof(AssemblyTitleAttribute))
				{
					return ((AssemblyTitleAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0]).Title.ToString();
				}
				if (attributeType == typeof(AssemblyTrademarkAttribute))
				{
					return ((AssemblyTrademarkAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0]).Trademark.ToString();
				}
				if (attributeType == typeof(Version))
				{
					return assembly.GetName().Version.ToString().Replace(ResourceDecryptor.GetString(4992), "").Replace(ResourceDecryptor.GetString(4996), "");
				}
				if (attributeType == typeof(string))
				{
					return assembly.GetName().Name;
				}
			}
			catch
			{
				return "";
			}
			return "";
		}

		/// <summary>
		/// Routes message to the first type in this assembly that carries an attribute whose full
		/// type name equals the literal compared below. It invokes that type's member named by
		/// resource string 5000 with no target object, so that member must be static. If no such
		/// type exists, or the search or call throws, MessageBox.Show is used instead. If that also
		/// throws, the text is wrapped in strings 5004 and 5008 and passed to LogFallback. The
		/// outer catch keeps every exception inside this method.
		/// </summary>
		internal static void ShowMessage(string message)
		{
			try
			{
				try
				{
					Type[] types = typeof(ComponentLicenseProvider).Assembly.GetTypes();
					for (int i = 0; i < types.Length; i++)
					{
						object[] customAttributes = types[i].GetCustomAttributes(inherit: false);
						foreach (object obj in customAttributes)
						{
							if (!(obj.GetType().FullName == "AHFMFKIHEOLAAGGAMEBEMIGOFACDKLHOAGPP.AHAECFMDKPDHBEMELAIENJGMLJLPJCOAOFBK"))
							{
								continue;
							}
							types[i].InvokeMember(ResourceDecryptor.GetString(5000), BindingFlags.InvokeMethod, null, null, new object[] { message });
							return;
						}
					}
				}
				catch
				{
				}
				try
				{
					MessageBox.Show(message);
				}
				catch
				{
					LogFallback(ResourceDecryptor.GetString(5004) + message + ResourceDecryptor.GetString(5008));
				}
			}
			catch
			{
			}
		}

		internal static void LogFallback(string message)
		{
		}

		/// <summary>
		/// Returns the executable path, computed once and kept in ExecutablePath. With an entry
		/// assembly, its escaped code base becomes a local path when the URI scheme equals resource
		/// string 5012, and is used as URI text otherwise. Without one, GetModuleFileName with a
		/// null module handle gives the running process's file, read into a 260-character buffer. A
		/// failure returns an empty string without caching anything, so the next call tries again.
		/// </summary>
		private static string GetExecutablePath()
		{
			try
			{
				if (ExecutablePath == null)
				{
					Assembly entryAssembly = Assembly.GetEntryAssembly();
					if (entryAssembly == null)
					{
						try
						{
							System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(260);
							GetModuleFileName(IntPtr.Zero, stringBuilder, stringBuilder.Capacity);
							ExecutablePath = System.IO.Path.GetFullPath(stringBuilder.ToString());
						}
						catch
						{
							string escapedCodeBase = entryAssembly.EscapedCodeBase;
							Uri uri = new Uri(escapedCodeBase);
							if (uri.Scheme == ResourceDecryptor.GetString(5012))
							{
								ExecutablePath = ToLocalPath(escapedCodeBase);
							}
							else
							{
								ExecutablePath = uri.ToString();
							}
						}
					}
					else
					{
						string escapedCodeBase = entryAssembly.EscapedCodeBase;
						Uri uri = new Uri(escapedCodeBase);
						if (uri.Scheme == ResourceDecryptor.GetString(5012))
						{
							ExecutablePath = ToLocalPath(escapedCodeBase);
						}
						else
						{
							ExecutablePath = uri.ToString();
						}
					}
				}
				return ExecutablePath;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Uri treats everything after a '#' as the fragment, so LocalPath alone would stop there.
		/// Appending Fragment keeps that text, for example for a code base under a folder named
		/// a#b.
		/// </summary>
		internal static string ToLocalPath(string codeBase)
		{
			Uri uri = new Uri(codeBase);
			return uri.LocalPath + uri.Fragment;
		}

		/// <summary>
		/// Builds the six-group key under CacheLock. When useCache is set and LicenseKey holds at
		/// least 29 characters, the groups come from LicenseKey through BuildKeyFromSegments.
		/// Otherwise the values of GetProcessorId, GetBiosSerial, GetPhysicalAdapterMac,
		/// GetBoardIdentity, GetDiskSerial and GetBaseboardSerial are hashed in that order. Each
		/// included group is bytes 3 and 11 of its hash, formatted with pattern 1984. Indices reach
		/// 15, so ComputeHash must return at least 16 bytes.
		/// </summary>
		internal static string ComputeKeyFirstCache(bool includeBios, bool includeMac, bool includeBoard, bool includeDisk, bool includeProcessor, bool includeBaseboard, bool useCache)
		{
			string text = "";
			bool lockTaken = false;
			try
			{
				// Enter with ref lockTaken records whether the lock was really taken, so the
				// finally block releases it only then. Holding the lock also runs the one-time
				// hardware lookups reached from here one caller at a time.
				Monitor.Enter(CacheLock, ref lockTaken);
				// 29 is the length BuildKeyFromSegments needs: it reads 4-character groups at
				// offsets 0, 5, 10, 15, 20 and 25, and 25 + 4 = 29.
				if (useCache && LicenseKey != null && LicenseKey.Length >= 29)
				{
					return BuildKeyFromSegments(LicenseKey, includeBios, includeMac, includeBoard, includeDisk, includeProcessor, includeBaseboard);
				}
				text = "";
				if (includeProcessor)
				{
					byte[] array = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetProcessorId()));
					text = array[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					// With the processor group off, the key starts from the fixed resource string
					// 5016, which the filler groups after it then hash.
					text = ResourceDecryptor.GetString(5016);
				}
				if (includeBios)
				{
					byte[] array2 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBiosSerial()));
					text += array2[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array2[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					// An excluded group is filled from the hash of the key text so far, here bytes
					// 6 and 7. The filler therefore depends only on earlier groups, and
					// BuildKeyFromSegments, which uses the same byte pairs, reproduces it from a
					// stored key whose groups came from the same hardware.
					byte[] array3 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array3[6].ToString(ResourceDecryptor.GetString(1984));
					text = text + array3[7].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeMac)
				{
					byte[] array4 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetPhysicalAdapterMac()));
					text += array4[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array4[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					// The filler byte pairs per position are 6/7, 15/7, 2/14, 1/9 and 6/8. They
					// must match BuildKeyFromSegments position by position, or cached and freshly
					// computed keys stop agreeing.
					byte[] array5 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array5[15].ToString(ResourceDecryptor.GetString(1984));
					text = text + array5[7].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeBoard)
				{
					byte[] array6 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBoardIdentity()));
					text += array6[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array6[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array7 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array7[2].ToString(ResourceDecryptor.GetString(1984));
					text = text + array7[14].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeDisk)
				{
					byte[] array8 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetDiskSerial()));
					text += array8[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array8[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array9 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array9[1].ToString(ResourceDecryptor.GetString(1984));
					text = text + array9[9].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				// The last group gets no trailing separator, so a finished key has six groups
				// joined by five separators.
				if (includeBaseboard)
				{
					byte[] array10 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBaseboardSerial()));
					text += array10[3].ToString(ResourceDecryptor.GetString(1984));
					text += array10[11].ToString(ResourceDecryptor.GetString(1984));
				}
				else
				{
					byte[] array11 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array11[6].ToString(ResourceDecryptor.GetString(1984));
					text += array11[8].ToString(ResourceDecryptor.GetString(1984));
				}
				return text;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(CacheLock);
				}
			}
		}

		internal static string GetKeyPrefix()
		{
			return ResourceDecryptor.GetString(4936);
		}

		internal static string GetKeyVariant()
		{
			return ResourceDecryptor.GetString(5020);
		}

		/// <summary>
		/// Calls ComputeKeySecondCache when GetKeyVariant's string equals resource string 5024, and
		/// ComputeKeyThirdCache otherwise, always allowing the stored key to be used.
		/// includeAdapter controls the fifth group in both.
		/// </summary>
		internal static string ComputeKeyForVariant(bool includeBios, bool includeMac, bool includeBoard, bool includeAdapter, bool includeProcessor, bool includeBaseboard)
		{
			if (GetKeyVariant() == ResourceDecryptor.GetString(5024))
			{
				return ComputeKeySecondCache(includeBios, includeMac, includeBoard, includeAdapter, includeProcessor, includeBaseboard, useCache: true);
			}
			return ComputeKeyThirdCache(includeBios, includeMac, includeBoard, includeAdapter, includeProcessor, includeBaseboard, useCache: true);
		}

		/// <summary>
		/// Follows the same layout, lock and filler rules as ComputeKeyFirstCache. The differences
		/// are that LicenseeName is the stored key and that the fifth group hashes
		/// GetNetworkMacAddress instead of GetDiskSerial.
		/// </summary>
		internal static string ComputeKeySecondCache(bool includeBios, bool includeMac, bool includeBoard, bool includeNetwork, bool includeProcessor, bool includeBaseboard, bool useCache)
		{
			string text = "";
			bool lockTaken = false;
			try
			{
				Monitor.Enter(CacheLock, ref lockTaken);
				if (useCache && LicenseeName != null && LicenseeName.Length >= 29)
				{
					return BuildKeyFromSegments(LicenseeName, includeBios, includeMac, includeBoard, includeNetwork, includeProcessor, includeBaseboard);
				}
				text = "";
				if (includeProcessor)
				{
					byte[] array = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetProcessorId()));
					text = array[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					text = ResourceDecryptor.GetString(5016);
				}
				if (includeBios)
				{
					byte[] array2 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBiosSerial()));
					text += array2[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array2[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array3 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array3[6].ToString(ResourceDecryptor.GetString(1984));
					text = text + array3[7].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeMac)
				{
					byte[] array4 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetPhysicalAdapterMac()));
					text += array4[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array4[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array5 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array5[15].ToString(ResourceDecryptor.GetString(1984));
					text = text + array5[7].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeBoard)
				{
					byte[] array6 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBoardIdentity()));
					text += array6[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array6[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array7 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array7[2].ToString(ResourceDecryptor.GetString(1984));
					text = text + array7[14].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeNetwork)
				{
					byte[] array8 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetNetworkMacAddress()));
					text += array8[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array8[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array9 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array9[1].ToString(ResourceDecryptor.GetString(1984));
					text = text + array9[9].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeBaseboard)
				{
					byte[] array10 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBaseboardSerial()));
					text += array10[3].ToString(ResourceDecryptor.GetString(1984));
					text += array10[11].ToString(ResourceDecryptor.GetString(1984));
				}
				else
				{
					byte[] array11 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array11[6].ToString(ResourceDecryptor.GetString(1984));
					text += array11[8].ToString(ResourceDecryptor.GetString(1984));
				}
				return text;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(CacheLock);
				}
			}
		}

		/// <summary>
		/// Rebuilds a key from a stored one. An included group copies the 4 characters at its
		/// offset in key, followed by separator 492; an excluded group is filled exactly as the
		/// ComputeKey methods fill it. The parameters are not in group order: includeFirst is the
		/// fifth parameter and receives includeProcessor. The callers therefore map processor,
		/// BIOS, MAC, board, fifth source and baseboard to groups one through six.
		/// </summary>
		internal static string BuildKeyFromSegments(string key, bool includeSecond, bool includeThird, bool includeFourth, bool includeFifth, bool includeFirst, bool includeSixth)
		{
			string text = "";
			if (includeFirst)
			{
				// Group k starts at offset 5 × (k − 1), so group two spans offsets 5 to 8 and
				// group six spans 25 to 28. The separator appended is always string 492, whatever
				// key holds between groups. The shown callers pass only keys of 29 or more
				// characters, so every Substring here stays in range.
				text = key.Substring(0, 4) + ResourceDecryptor.GetString(492);
			}
			else
			{
				text = ResourceDecryptor.GetString(5016);
			}
			if (includeSecond)
			{
				text = text + key.Substring(5, 4) + ResourceDecryptor.GetString(492);
			}
			else
			{
				byte[] array = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
				text += array[6].ToString(ResourceDecryptor.GetString(1984));
				text = text + array[7].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
			}
			if (includeThird)
			{
				text = text + key.Substring(10, 4) + ResourceDecryptor.GetString(492);
			}
			else
			{
				byte[] array2 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
				text += array2[15].ToString(ResourceDecryptor.GetString(1984));
				text = text + array2[7].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
			}
			if (includeFourth)
			{
				text = text + key.Substring(15, 4) + ResourceDecryptor.GetString(492);
			}
			else
			{
				byte[] array3 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
				text += array3[2].ToString(ResourceDecryptor.GetString(1984));
				text = text + array3[14].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
			}
			if (includeFifth)
			{
				text = text + key.Substring(20, 4) + ResourceDecryptor.GetString(492);
			}
			else
			{
				byte[] array4 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
				text += array4[1].ToString(ResourceDecryptor.GetString(1984));
				text = text + array4[9].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
			}
			if (includeSixth)
			{
				text += key.Substring(25, 4);
			}
			else
			{
				byte[] array5 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
				text += array5[6].ToString(ResourceDecryptor.GetString(1984));
				text += array5[8].ToString(ResourceDecryptor.GetString(1984));
			}
			return text;
		}

		/// <summary>
		/// Works like ComputeKeyFirstCache, with ProductName as the stored key, GetMacAddress for
		/// the third group and GetValidMacAddress for the fifth. The first GetMacAddress call here
		/// also fills FeatureMap with the per-adapter tokens that IsRegisteredMac looks up.
		/// </summary>
		internal static string ComputeKeyThirdCache(bool includeBios, bool includeMac, bool includeBoard, bool includeValidMac, bool includeProcessor, bool includeBaseboard, bool useCache)
		{
			string text = "";
			bool lockTaken = false;
			try
			{
				Monitor.Enter(CacheLock, ref lockTaken);
				if (useCache && ProductName != null && ProductName.Length >= 29)
				{
					return BuildKeyFromSegments(ProductName, includeBios, includeMac, includeBoard, includeValidMac, includeProcessor, includeBaseboard);
				}
				text = "";
				if (includeProcessor)
				{
					byte[] array = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetProcessorId()));
					text = array[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					text = ResourceDecryptor.GetString(5016);
				}
				if (includeBios)
				{
					byte[] array2 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBiosSerial()));
					text += array2[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array2[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array3 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array3[6].ToString(ResourceDecryptor.GetString(1984));
					text = text + array3[7].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeMac)
				{
					byte[] array4 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetMacAddress()));
					text += array4[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array4[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array5 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array5[15].ToString(ResourceDecryptor.GetString(1984));
					text = text + array5[7].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeBoard)
				{
					byte[] array6 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBoardIdentity()));
					text += array6[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array6[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array7 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array7[2].ToString(ResourceDecryptor.GetString(1984));
					text = text + array7[14].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeValidMac)
				{
					byte[] array8 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetValidMacAddress()));
					text += array8[3].ToString(ResourceDecryptor.GetString(1984));
					text = text + array8[11].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				else
				{
					byte[] array9 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array9[1].ToString(ResourceDecryptor.GetString(1984));
					text = text + array9[9].ToString(ResourceDecryptor.GetString(1984)) + ResourceDecryptor.GetString(492);
				}
				if (includeBaseboard)
				{
					byte[] array10 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(GetBaseboardSerial()));
					text += array10[3].ToString(ResourceDecryptor.GetString(1984));
					text += array10[11].ToString(ResourceDecryptor.GetString(1984));
				}
				else
				{
					byte[] array11 = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes(text));
					text += array11[6].ToString(ResourceDecryptor.GetString(1984));
					text += array11[8].ToString(ResourceDecryptor.GetString(1984));
				}
				return text;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(CacheLock);
				}
			}
		}
	}
}
