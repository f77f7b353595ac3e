/*
 * Reads machine-specific strings from WMI and from the native adapter API, and defines the
 * encrypted keyed-text record that holds license state. Each WMI reader keeps its result in a
 * static flag-plus-value pair. The flag is set before the query, so each query runs at most once
 * per process, and a failure caches an empty string. LicenseKeyNames decrypts all tag and path
 * names once. LicenseData turns its fields into alternating tag and value text, encrypts it with a
 * CBC cipher and Base64-encodes it, and Load reverses this. LicenseDecryptor holds option defaults
 * and checks an RSA signature over a length-prefixed blob.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Management;
using System.IO;
using System.Runtime.InteropServices;
using App.Resources;

namespace Licensing
{
    internal partial class ComponentLicenseProvider : System.ComponentModel.LicenseProvider
    {
        /// <summary>
        /// Concatenates four property values from one WMI instance collection, with no separator,
        /// into Token. The order of the four reads therefore decides the result. The value is
        /// computed on the first call and then returned as cached.
        /// </summary>
        private static string GetProcessorId()
        {
            System.Management.ManagementObjectCollection managementObjectCollection;

            if (!TokenValid)
            {
                try
                {
                    // The flag is raised before the query runs, so a query that throws is never
                    // retried; the empty string from the catch becomes the cached answer.
                    TokenValid = true;
                    managementObjectCollection = GetWmiInstances(ResourceDecryptor.DecryptString(5088));
                    Token = GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(5052)) + GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(5092)) + GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(5096)) + GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(596));
                }
                catch
                {
                    Token = "";
                }
            }

            return Token;
        }

        /// <summary>
        /// Uses the same cache-once pattern as GetProcessorId, but reads a single property through
        /// QueryWmiProperty; any exception leaves Region as the empty string.
        /// </summary>
        private static string GetBaseboardSerial()
        {
            if (!RegionSet)
            {
                try
                {
                    RegionSet = true;
                    Region = QueryWmiProperty(ResourceDecryptor.DecryptString(5100), ResourceDecryptor.DecryptString(5056));
                }
                catch
                {
                    Region = "";
                }
            }

            return Region;
        }

        /// <summary>
        /// Runs in two passes. The first query collects the key property of every result whose key
        /// and status properties are non-null and whose status is neither of two excluded values. A
        /// second query is then scanned for objects whose matching property equals a collected key.
        /// The trimmed value of the first such match that is usable is cached in Salt and returned.
        /// </summary>
        private static string GetNetworkMacAddress()
        {
            System.Collections.ArrayList arrayList;
            System.Management.ManagementObjectSearcher managementObjectSearcher;
            System.Management.ManagementObjectCollection managementObjectCollection;
            string text;
            object obj;

            if (SaltSet)
                return Salt;

            // Salt is reset to empty before searching, so later calls return empty when nothing
            // matched or the search threw.
            SaltSet = true;
            Salt = "";

            try
            {
                arrayList = new System.Collections.ArrayList();
                managementObjectSearcher = new System.Management.ManagementObjectSearcher(ResourceDecryptor.DecryptString(5104));

                foreach (System.Management.ManagementObject managementObject in managementObjectSearcher.Get())
                {
                    if (managementObject[ResourceDecryptor.DecryptString(5108)] != null && managementObject[ResourceDecryptor.DecryptString(5112)] != null && managementObject[ResourceDecryptor.DecryptString(5112)].ToString() != ResourceDecryptor.DecryptString(5116) && managementObject[ResourceDecryptor.DecryptString(5112)].ToString() != ResourceDecryptor.DecryptString(5120))
                        arrayList.Add(managementObject[ResourceDecryptor.DecryptString(5108)].ToString());
                }

                managementObjectSearcher = new System.Management.ManagementObjectSearcher(ResourceDecryptor.DecryptString(5124));
                managementObjectCollection = managementObjectSearcher.Get();

                // Keys are tried in the order the first query returned them, so the earliest key
                // with a usable match decides the result.
                foreach (string mac2 in arrayList)
                {
                    foreach (System.Management.ManagementObject managementObject2 in managementObjectCollection)
                    {
                        if (managementObject2[ResourceDecryptor.DecryptString(5128)] != null)
                        {
                            text = managementObject2[ResourceDecryptor.DecryptString(5128)].ToString();

                            if (text == mac2 && managementObject2[ResourceDecryptor.DecryptString(5056)] != null)
                            {
                                obj = managementObject2[ResourceDecryptor.DecryptString(5056)];

                                // A value that is empty or whose first character has code 31 is
                                // rejected. The break then abandons this key and moves to the next
                                // collected key instead of scanning further objects for it.
                                if (obj != null && obj.ToString() != string.Empty && obj.ToString()[0] != Convert.ToChar(31))
                                {
                                    Salt = obj.ToString().Trim();
                                    return Salt;
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                Salt = "";
            }

            // Every path that reaches here leaves Salt empty, so this return agrees with the
            // cached value.
            return "";
        }

        /// <summary>
        /// Tests membership in ClaimTable. Within this code, entries are added only by
        /// GetValidMacAddress: for each matched key, two formatted bytes of a hash are joined into
        /// one string. Those entries exist only after that method has run.
        /// </summary>
        internal static bool IsKnownMacAddress(string mac)
        {
            if (ClaimTable.Contains(mac))
                return true;

            return false;
        }

        /// <summary>
        /// Runs the same two queries as GetNetworkMacAddress, with extra steps. In the first pass
        /// each key is marked ineligible when its description-like property equals one excluded
        /// value or contains either of two search strings. Keys with a non-blank value are recorded
        /// in a dictionary, and ineligible ones also go into an exclusion set. In the second pass
        /// every matched key with a value adds a hash-derived entry to ClaimTable. Only the first
        /// matched key that is not excluded supplies the cached Nonce.
        /// </summary>
        private static string GetValidMacAddress()
        {
            byte[] array;
            string mac;

            if (NonceUsed)
                return Nonce;

            NonceUsed = true;
            Nonce = "";
            // flag records whether a Nonce has been chosen, so later matches still fill ClaimTable
            // but cannot replace the first choice.
            bool flag = false;

            try
            {
                System.Collections.ArrayList arrayList = new System.Collections.ArrayList();
                System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
                System.Management.ManagementObjectSearcher managementObjectSearcher = new System.Management.ManagementObjectSearcher(ResourceDecryptor.DecryptString(5104));
                System.Collections.Hashtable hashtable = new System.Collections.Hashtable();

                foreach (System.Management.ManagementObject managementObject in managementObjectSearcher.Get())
                {
                    if (managementObject[ResourceDecryptor.DecryptString(5108)] != null && managementObject[ResourceDecryptor.DecryptString(5112)] != null && managementObject[ResourceDecryptor.DecryptString(5112)].ToString() != ResourceDecryptor.DecryptString(5116) && managementObject[ResourceDecryptor.DecryptString(5112)].ToString() != ResourceDecryptor.DecryptString(5120))
                    {
                        bool flag2 = true;

                        if (managementObject[ResourceDecryptor.DecryptString(5132)] != null && managementObject[ResourceDecryptor.DecryptString(5132)].ToString() == ResourceDecryptor.DecryptString(5136))
                            flag2 = false;
                        if (flag2 && managementObject[ResourceDecryptor.DecryptString(5132)] != null)
                        {
                            // The property value is upper-cased before both substring tests.
                            string text = managementObject[ResourceDecryptor.DecryptString(5132)].ToString().ToUpper();
                            if (text.IndexOf(ResourceDecryptor.DecryptString(5140)) >= 0 || text.IndexOf(ResourceDecryptor.DecryptString(5144)) >= 0)
                                flag2 = false;
                        }

                        // Every key that passes the status filter is kept, eligible or not;
                        // eligibility only affects which key may become the Nonce, not which keys
                        // add ClaimTable entries.
                        arrayList.Add(managementObject[ResourceDecryptor.DecryptString(5108)].ToString());

                        if (managementObject[ResourceDecryptor.DecryptString(5056)] != null && managementObject[ResourceDecryptor.DecryptString(5056)].ToString().Trim().Length > 0)
                        {
                            // Assigning through the dictionary indexer means a key seen twice
                            // keeps the later value.
                            dictionary[managementObject[ResourceDecryptor.DecryptString(5108)].ToString()] = managementObject[ResourceDecryptor.DecryptString(5056)].ToString().Trim();

                            if (!flag2)
                                hashtable.Add(managementObject[ResourceDecryptor.DecryptString(5108)].ToString(), managementObject[ResourceDecryptor.DecryptString(5108)].ToString());
                        }
                    }
                }

                managementObjectSearcher = new System.Management.ManagementObjectSearcher(ResourceDecryptor.DecryptString(5124));
                System.Management.ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();

                foreach (string mac2 in arrayList)
                {
                    foreach (System.Management.ManagementObject managementObject2 in managementObjectCollection)
                    {
                        if (managementObject2[ResourceDecryptor.DecryptString(5128)] != null)
                        {
                            mac = managementObject2[ResourceDecryptor.DecryptString(5128)].ToString();

                            if (mac == mac2 && dictionary.ContainsKey(mac))
                            {
                                // The value's UTF-16 bytes are hashed, and bytes 3 and 11 are
                                // formatted and joined. The hash must therefore be at least 12
                                // bytes long, or the indexing throws into the empty catch below.
                                array = ResourceDecryptor.ComputeHash(System.Text.Encoding.Unicode.GetBytes((string)dictionary[mac]));
                                string mac3 = array[3].ToString(ResourceDecryptor.DecryptString(1984));
                                mac3 += array[11].ToString(ResourceDecryptor.DecryptString(1984));
                                ClaimTable.Add(mac3, mac3);

                                if (!flag && !hashtable.ContainsKey(mac))
                                {
                                    flag = true;
                                    Nonce = (string)dictionary[mac];
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // If an exception stops the scan after a value was chosen, flag survives the empty
            // catch, so that value is still returned.
            if (flag)
                return Nonce;

            return "";
        }

        /// <summary>
        /// Reads instances of one management class and takes a property from the first instance
        /// whose value passes three checks. The value must not contain a given substring, and the
        /// instance's status must not equal either excluded value. A rejected value resets text so
        /// the next instance is tried, and errors while reading a single instance are swallowed so
        /// the loop continues. Only the part after the last backslash is kept and cached.
        /// </summary>
        private static string GetDiskSerial()
        {
            string[] array;

            if (!ChecksumValid)
            {
                ChecksumValid = true;

                try
                {
                    string text = string.Empty;
                    System.Management.ManagementClass managementClass = new System.Management.ManagementClass(ResourceDecryptor.DecryptString(5148));
                    System.Management.ManagementObjectCollection instances = managementClass.GetInstances();

                    foreach (System.Management.ManagementObject managementObject2 in instances)
                    {
                        // The try around each instance means one unreadable instance does not
                        // discard the others.
                        try
                        {
                            if (text == string.Empty && managementObject2.Properties[ResourceDecryptor.DecryptString(5152)] != null && managementObject2.Properties[ResourceDecryptor.DecryptString(5152)].Value != null)
                            {
                                text = managementObject2.Properties[ResourceDecryptor.DecryptString(5152)].Value.ToString();

                                if (text.Length > 0 && text.IndexOf(ResourceDecryptor.DecryptString(5156)) >= 0)
                                    text = "";
                                if (managementObject2.Properties[ResourceDecryptor.DecryptString(5112)] != null && managementObject2.Properties[ResourceDecryptor.DecryptString(5112)].Value != null)
                                {
                                    if (managementObject2.Properties[ResourceDecryptor.DecryptString(5112)].Value.ToString() == ResourceDecryptor.DecryptString(5116))
                                        text = "";
                                    if (managementObject2.Properties[ResourceDecryptor.DecryptString(5112)].Value.ToString() == ResourceDecryptor.DecryptString(5120))
                                        text = "";
                                }

                                // An empty result means this instance was rejected and the loop
                                // moves on; a non-empty one ends the loop with that value.
                                if (text.Length == 0)
                                    text = string.Empty;
                                else
                                    break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (text == string.Empty)
                        text = "";

                    Checksum = text;

                    if (Checksum.Length > 0)
                    {
                        // Keeps the last backslash-separated segment: "A\B\C" becomes "C", and a
                        // value with no backslash stays whole.
                        array = Checksum.Split('\\');
                        Checksum = array[array.Length - 1];
                    }
                }
                catch
                {
                    Checksum = "";
                }
            }

            return Checksum;
        }

        /// <summary>
        /// Calls the native GetAdaptersInfo with a buffer sized for one NativeAdapterInfo record
        /// and formats the first record's address bytes into one string. Unlike the WMI readers it
        /// caches nothing, so every call queries again. Any failure yields an empty string.
        /// </summary>
        internal static string GetAdapterMacAddress()
        {
            string serial;
            long size;
            IntPtr buffer;
            int result;
            NativeAdapterInfo structure;
            IntPtr intPtr;

            serial = string.Empty;

            try
            {
                size = (long)Marshal.SizeOf(typeof(NativeAdapterInfo));
                buffer = Marshal.AllocHGlobal(new IntPtr(size));
                result = GetAdaptersInfo(buffer, ref size);

                // When the result is 111, the code takes the size that the first call wrote back
                // through the ref argument, regrows the buffer to that size and calls again once.
                if (result == 111)
                {
                    buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(size));
                    result = GetAdaptersInfo(buffer, ref size);
                }

                if (result == 0)
                {
                    intPtr = buffer;
                    // Only the record at the start of the buffer is read.
                    structure = (NativeAdapterInfo)Marshal.PtrToStructure(intPtr, typeof(NativeAdapterInfo));

                    // AddressLength bounds the loop, and each byte is formatted with the same
                    // format string used for the hash bytes in GetValidMacAddress.
                    for (int i = 0; i < structure.AddressLength; i++)
                        serial += structure.Address[i].ToString(ResourceDecryptor.DecryptString(1984));

                    Marshal.FreeHGlobal(buffer);
                }
                else
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch
            {
            }

            if (serial == string.Empty)
                serial = "";
            
            return serial;
        }

        private uint bitMask = 1u;

        /// <summary>
        /// Holds tag and path names as decrypted strings. The static constructor fills every field
        /// once, before the first access to the class, so LicenseData and LicenseDecryptor always
        /// see them populated. Key27 through Key38 are the field tags that LicenseData writes and
        /// reads, and Key14 is the default for LicenseDecryptor.Option23.
        /// </summary>
        internal class LicenseKeyNames
        {
            internal static string Key01;
            internal static string Key02;
            internal static string Key03;
            internal static string Key04;
            internal static string Key05;
            internal static string Key06;
            internal static string Key07;
            internal static string Key08;
            internal static string Key09;
            internal static string Key10;
            internal static string Key11;
            internal static string Key12;
            internal static string Key13;
            internal static string Key14;
            internal static string Key15;
            internal static string Key16;
            internal static string Key17;
            internal static string Key18;
            internal static string Key19;
            internal static string Key20;
            internal static string Key21;
            internal static string Key22;
            internal static string Key23;
            internal static string Key24;
            internal static string Key25;
            internal static string Key26;
            internal static string Key27;
            internal static string Key28;
            internal static string Key29;
            internal static string Key30;
            internal static string Key31;
            internal static string Key32;
            internal static string Key33;
            internal static string Key34;
            internal static string Key35;
            internal static string Key36;
            internal static string Key37;
            internal static string Key38;
            internal static string Key39;
            internal static string Key40;
            internal static string RegistryPath;
            internal static string AlternateRegistryPath;
            internal static string CommonDataPath;

            public LicenseKeyNames()
            {
            }

            static LicenseKeyNames()
            {
                Key01 = ResourceDecryptor.DecryptString(5160);
                Key02 = ResourceDecryptor.DecryptString(5164);
                Key03 = ResourceDecryptor.DecryptString(5168);
                Key04 = ResourceDecryptor.DecryptString(5172);
                Key05 = ResourceDecryptor.DecryptString(5176);
                Key06 = ResourceDecryptor.DecryptString(5180);
                Key07 = ResourceDecryptor.DecryptString(5184);
                Key08 = ResourceDecryptor.DecryptString(5188);
                Key09 = ResourceDecryptor.DecryptString(5192);
                Key10 = ResourceDecryptor.DecryptString(5196);
                Key11 = ResourceDecryptor.DecryptString(5200);
                Key12 = ResourceDecryptor.DecryptString(5204);
                Key13 = ResourceDecryptor.DecryptString(5208);
                Key14 = ResourceDecryptor.DecryptString(5212);
                Key15 = ResourceDecryptor.DecryptString(5216);
                Key16 = ResourceDecryptor.DecryptString(5220);
                Key17 = ResourceDecryptor.DecryptString(5224);
                Key18 = ResourceDecryptor.DecryptString(5228);
                Key19 = ResourceDecryptor.DecryptString(5232);
                Key20 = ResourceDecryptor.DecryptString(5236);
                Key21 = ResourceDecryptor.DecryptString(5240);
                Key22 = ResourceDecryptor.DecryptString(5244);
                Key23 = ResourceDecryptor.DecryptString(5248);
                Key24 = ResourceDecryptor.DecryptString(5252);
                Key25 = ResourceDecryptor.DecryptString(5256);
                Key26 = ResourceDecryptor.DecryptString(5260);
                Key27 = ResourceDecryptor.DecryptString(1660);
                Key28 = ResourceDecryptor.DecryptString(5264);
                Key29 = ResourceDecryptor.DecryptString(600);
                Key30 = ResourceDecryptor.DecryptString(5268);
                Key31 = ResourceDecryptor.DecryptString(1968);
                Key32 = ResourceDecryptor.DecryptString(1972);
                Key33 = ResourceDecryptor.DecryptString(5272);
                Key34 = ResourceDecryptor.DecryptString(5276);
                Key35 = ResourceDecryptor.DecryptString(2116);
                Key36 = ResourceDecryptor.DecryptString(1980);
                Key37 = ResourceDecryptor.DecryptString(1668);
                Key38 = ResourceDecryptor.DecryptString(36);
                Key39 = ResourceDecryptor.DecryptString(5280);
                Key40 = ResourceDecryptor.DecryptString(1780);
                RegistryPath = ResourceDecryptor.DecryptString(5348);
                AlternateRegistryPath = ResourceDecryptor.DecryptString(5352);
                CommonDataPath = ResourceDecryptor.DecryptString(5356);
            }
        }

        /// <summary>
        /// Holds one license-state record. The field initializers run at each construction, so
        /// StartDate and LastDate default to the construction day with the time of day dropped, and
        /// EndDate to the first day of 1700. Any field whose tag is missing from loaded text keeps
        /// these defaults.
        /// </summary>
        internal class LicenseData
        {
            public LicenseData()
            {
            }

            internal System.DateTime StartDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day);
            internal System.DateTime LastDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day);
            internal System.DateTime EndDate = new System.DateTime(1700, 1, 1);
            internal int ValueA = 0;
            internal int ValueB = 0;
            internal int ValueC = 1;
            internal ulong Timestamp = 0UL;
            internal int ValueD = 0;
            internal string KeyData = "";
            internal bool Flag = true;
            internal string EncodedVersion = "";
            internal string TextC = "";
            private string buffer = "";

            /// <summary>
            /// Base64-decodes the text, decrypts it in CBC mode with the given key and IV, decodes
            /// UTF-16, splits on '|' and reads alternating tag and value entries. Decoding and
            /// decryption sit outside the try, so bad Base64 or a wrong key throws to the caller.
            /// Only parse errors return false, and fields assigned before such an error stay
            /// assigned. Unknown tags are ignored, a repeated tag keeps its last value, and integer
            /// division drops a trailing odd entry: "A|1|B|2|C" gives five parts and two pairs.
            /// </summary>
            internal bool Load(string text, byte[] key, byte[] iv)
            {
                byte[] array;
                SymmetricAlgorithm symmetricAlgorithm;
                ICryptoTransform cryptoTransform;
                MemoryStream memoryStream;
                CryptoStream cryptoStream;
                byte[] array2;
                string[] array3;
                int i;

                array = System.Convert.FromBase64String(text);
                symmetricAlgorithm = ResourceDecryptor.CreateAlgorithm();
                symmetricAlgorithm.Mode = CipherMode.CBC;
                cryptoTransform = symmetricAlgorithm.CreateDecryptor(key, iv);
                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
                cryptoStream.Write(array, 0, array.Length);
                // FlushFinalBlock processes the last buffered block and strips padding; reading
                // the stream before it would lose the end of the plaintext.
                cryptoStream.FlushFinalBlock();
                array2 = memoryStream.ToArray();
                memoryStream.Close();
                cryptoStream.Close();
                // Must use the same UTF-16 encoding as Save, or the tags will not compare equal.
                text = System.Text.Encoding.Unicode.GetString(array2, 0, array2.Length);

                try
                {
                    array3 = text.Split('|');

                    for (i = 0; i < (array3.Length / 2); i++)
                    {
                        if (array3[i * 2] == LicenseKeyNames.Key27)
                            ValueA = ParseInt(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key28)
                            ValueB = ParseInt(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key29)
                            ValueC = ParseInt(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key30)
                            ValueD = ParseInt(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key31)
                            Timestamp = ParseULong(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key32)
                            this.StartDate = ParseDate(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key33)
                            this.LastDate = ParseDate(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key35)
                            this.EndDate = ParseDate(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key36)
                            this.Flag = ParseBool(array3[i * 2 + 1]);
                        else if (array3[i * 2] == LicenseKeyNames.Key34)
                            KeyData = array3[i * 2 + 1];
                        else if (array3[i * 2] == LicenseKeyNames.Key37)
                            EncodedVersion = array3[i * 2 + 1];
                        else if (array3[i * 2] == LicenseKeyNames.Key38)
                            TextC = array3[i * 2 + 1];
                    }
                }
                catch
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Returns true only for an exact match with one decrypted string; empty or any other
            /// text is false. Save writes that same string for true, so a saved true reads back as
            /// true.
            /// </summary>
            internal bool ParseBool(string value)
            {
                if (value == ResourceDecryptor.DecryptString(1924))
                    return true;

                return false;
            }

            /// <summary>
            /// Convert.ToInt32 throws on non-numeric or out-of-range text; inside Load this turns
            /// into a false result.
            /// </summary>
            internal int ParseInt(string value)
            {
                return Convert.ToInt32(value);
            }

            internal ulong ParseULong(string value)
            {
                return Convert.ToUInt64(value);
            }

            /// <summary>
            /// Expects fixed-width "YYYYMMDD" text: characters 0–3 give the year, 4–5 the month and
            /// 6–7 the day, and any extra characters are ignored. Shorter text throws from
            /// Substring, and an impossible month or day throws from the DateTime constructor.
            /// </summary>
            internal System.DateTime ParseDate(string value)
            {
                string year;
                string month;
                string day;

                year = value.Substring(0, 4);
                month = value.Substring(4, 2);
                day = value.Substring(6, 2);
                return new System.DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day));
            }

            /// <summary>
            /// Writes all twelve fields in a fixed order, each as tag and value, into buffer. It
            /// encodes the text as UTF-16, encrypts it in CBC mode with the given key and IV, and
            /// returns the Base64 string, which also stays in buffer. Load splits on '|', so
            /// reading back what Save wrote depends on the separator string being that character. A
            /// string field containing it would shift every later pair.
            /// </summary>
            internal string Save(byte[] key, byte[] iv)
            {
                // Clearing buffer first keeps a second Save from appending to the previous Base64
                // output.
                buffer = "";
                AppendKey(LicenseKeyNames.Key27);
                AppendValue(ValueA);
                AppendKey(LicenseKeyNames.Key28);
                AppendValue(ValueB);
                AppendKey(LicenseKeyNames.Key29);
                AppendValue(ValueC);
                AppendKey(LicenseKeyNames.Key30);
                AppendValue(ValueD);
                AppendKey(LicenseKeyNames.Key31);
                AppendValue(Timestamp);
                AppendKey(LicenseKeyNames.Key32);
                AppendValue(StartDate);
                AppendKey(LicenseKeyNames.Key33);
                AppendValue(LastDate);
                AppendKey(LicenseKeyNames.Key35);
                AppendValue(EndDate);
                AppendKey(LicenseKeyNames.Key36);
                AppendValue(Flag);
                AppendKey(LicenseKeyNames.Key34);
                AppendValue(KeyData);
                AppendKey(LicenseKeyNames.Key37);
                AppendValue(EncodedVersion);
                AppendKey(LicenseKeyNames.Key38);
                AppendValue(TextC);

                byte[] array = System.Text.Encoding.Unicode.GetBytes(buffer);
                SymmetricAlgorithm symmetricAlgorithm = ResourceDecryptor.CreateAlgorithm();
                symmetricAlgorithm.Mode = CipherMode.CBC;
                ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateEncryptor(key, iv);
                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
                cryptoStream.Write(array, 0, array.Length);
                cryptoStream.FlushFinalBlock();
                byte[] encrypted = memoryStream.ToArray();
                memoryStream.Close();
                cryptoStream.Close();
                buffer = System.Convert.ToBase64String(encrypted);
                return buffer;
            }

            /// <summary>
            /// Adds the separator only when buffer already has content, so the text never starts
            /// with one. The output alternates: "" becomes "K", then "K&lt;sep&gt;V", then
            /// "K&lt;sep&gt;V&lt;sep&gt;K2".
            /// </summary>
            internal void AppendKey(string name)
            {
                if (buffer.Length > 0)
                    buffer += ResourceDecryptor.DecryptString(2376);

                buffer += name;
            }

            /// <summary>
            /// Always prefixes the separator, then formats by runtime type. Integers use plain
            /// ToString. Dates are written as year, month and day with two format strings, which
            /// must give 4, 2 and 2 characters for ParseDate to read them back. Booleans become one
            /// of two decrypted strings.
            /// </summary>
            internal void AppendValue(object value)
            {
                buffer += ResourceDecryptor.DecryptString(2376);

                if (value is int)
                {
                    buffer += ((int)value).ToString();
                }
                else if (value is System.DateTime)
                {
                    buffer = buffer + ((System.DateTime)value).Year.ToString(ResourceDecryptor.DecryptString(5284)) + ((System.DateTime)value).Month.ToString(ResourceDecryptor.DecryptString(496)) + ((System.DateTime)value).Day.ToString(ResourceDecryptor.DecryptString(496));
                }
                else if (value is ulong)
                {
                    buffer += ((ulong)value).ToString();
                }
                else if (value is string)
                {
                    buffer += value.ToString();
                }
                else if (value is bool)
                {
                    if ((bool)value)
                        buffer += ResourceDecryptor.DecryptString(1924);
                    else
                        buffer += ResourceDecryptor.DecryptString(716);
                }
                else
                {
                    // Any other type reaches this throw, including a boxed long and a null string,
                    // because "is" fails on null.
                    throw new System.Exception(ResourceDecryptor.DecryptString(5288));
                }
            }
        }

        internal partial class LicenseDecryptor
        {
            internal string Identifier = "";
            internal System.Collections.ArrayList EntryList = new System.Collections.ArrayList();
            internal bool Option05 = true;
            internal bool Option06 = true;
            internal bool Option07 = false;
            internal bool Option00 = false;
            internal bool Option01 = false;
            internal string Option02 = "";
            internal string Option03 = "";
            internal bool Option04 = false;
            internal bool Option08 = false;
            internal bool Option09 = true;
            internal bool Option10 = false;
            internal bool Option16 = false;
            internal bool Option11 = true;
            internal bool Option12 = false;
            internal bool Option13 = false;
            internal bool Option14 = false;
            internal string Option15 = "";
            internal bool Option17 = true;
            internal bool Option18 = false;
            internal bool Option19 = false;
            internal string Option20 = ResourceDecryptor.DecryptString(5292); 
            internal bool Option21 = false;
            internal int Option22 = 28;
            internal string Option23 = LicenseKeyNames.Key14;
            internal int Option24 = 5;
            internal int Option25 = 0;
            internal bool Option26 = false;
            internal bool Option27 = false;
            internal int Option28 = 31;
            internal bool Option29 = false;
            /// <summary>
            /// Computed when the object is constructed: one day after the current local time.
            /// </summary>
            internal System.DateTime Option30 = System.DateTime.Now.AddDays(1);
            internal bool Option31 = false;
            internal int Option32 = 20;
            internal bool Option33 = false;
            internal int Option34 = 10;
            internal bool Option35 = false;
            internal int Option36 = 60;
            internal bool Option37 = false;
            internal int Option38 = 1;
            internal bool IsExpired = false;
            internal bool Option40 = true;
            internal bool Option41 = true;
            internal bool Option42 = true;
            internal bool Option43 = true;
            internal bool Option44 = true;
            internal bool Option45 = true;
            internal bool Option46 = true;
            internal bool Option47 = true;
            internal bool Option55 = true;
            internal bool Option48 = true;
            internal bool Option49 = true;
            internal bool Option50 = true;
            internal bool Option51 = false;
            internal bool Option52 = true;
            internal bool Option54 = true;
            internal bool Option53 = true;
            internal string Option56 = ResourceDecryptor.DecryptString(5296);
            internal string Option57 = ResourceDecryptor.DecryptString(5300);
            internal string Option58 = ResourceDecryptor.DecryptString(5304);
            internal string Option59 = ResourceDecryptor.DecryptString(5308);
            internal string Option60 = ResourceDecryptor.DecryptString(5312);
            internal string Option61 = ResourceDecryptor.DecryptString(5316);
            internal string Option66 = ResourceDecryptor.DecryptString(5320);
            internal string Option62 = ResourceDecryptor.DecryptString(5324);
            internal string Option63 = ResourceDecryptor.DecryptString(5328);
            internal string Option64 = ResourceDecryptor.DecryptString(5332);
            internal string Option65 = ResourceDecryptor.DecryptString(5336);
            internal bool Option67 = true;
            internal int Option68 = 90;
            internal string Option69 = "";
            internal string Option70 = ResourceDecryptor.DecryptString(5340);
            /// <summary>
            /// Static, so one table is shared by every LicenseDecryptor instance.
            /// </summary>
            internal static LicenseBuffer CachedTable;
            internal Hashtable ExtraPairs = new Hashtable();

            public LicenseDecryptor()
            {
            }

            /// <summary>
            /// Reads a little-endian Int32 length N with BinaryReader and then N bytes, and treats
            /// the remaining bytes as a second block. The second block is passed as the second
            /// argument to VerifySignature and the first as the third, with a 2048-bit key from
            /// LoadRsaKey. With 300 bytes of input and N = 256, the blocks are 256 and 300 − 4 −
            /// 256 = 40 bytes. Any exception, such as input shorter than 4 bytes or a negative N,
            /// returns false.
            /// </summary>
            internal bool VerifyData(byte[] data)
            {
                MemoryStream memoryStream;
                BinaryReader binaryReader;
                byte[] array;
                byte[] array2;

                try
                {
                    memoryStream = new MemoryStream(data);
                    binaryReader = new BinaryReader(memoryStream);
                    memoryStream.Position = 0L;
                    array = binaryReader.ReadBytes(binaryReader.ReadInt32());
                    // The remainder length uses the number of bytes actually read, not N, so a
                    // prefix larger than the data leaves an empty second block rather than a
                    // negative count.
                    array2 = binaryReader.ReadBytes((int)(memoryStream.Length - 4L - (long)array.Length));
                    binaryReader.Close();

                    if (ComponentLicenseProvider.VerifySignature(ComponentLicenseProvider.LoadRsaKey(ResourceDecryptor.DecryptString(4948), 2048), array2, array))
                        return true;

                    return false;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Reads a block whose length is the single byte at pos, so blocks are 0–255 bytes, and
            /// moves pos past it. With data 3,a,b,c at pos 0 it returns a,b,c and sets pos to 4. A
            /// length running past the end throws from Array.Copy.
            /// </summary>
            private static byte[] ReadBlock(ref int pos, byte[] data)
            {
                byte[] v;

                v = new byte[(int)data[pos]];
                System.Array.Copy(data, pos + 1, v, 0, v.Length);
                pos = pos + 1 + v.Length;
                return v;
            }
        }

        /// <summary>
        /// Each of these six methods returns a constant without reading any state, and each pair
        /// always gives opposite answers.
        /// </summary>
        internal static bool IsLicenseCheckPassed() { return true; }
        internal static bool IsLicenseCheckFailed() { return false; }
        internal static bool IsTrialAllowed() { return true; }
        internal static bool IsTrialDenied() { return false; }
        internal static bool IsOfflineAllowed() { return true; }
        internal static bool IsOfflineDenied() { return false; }
    }
}
