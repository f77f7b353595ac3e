/*
 * Turns hardware values from the machine into formatted licence strings, and keeps small text
 * records beside files. Each hardware reader queries WMI or the network interfaces once, then
 * caches its answer in a static field behind a one-shot flag. ComputeHardwareFingerprint takes the
 * first reader that does not throw. It and BuildLicenseKey run their text through EncryptText,
 * keep 16 bytes of the Base64 result and shape them into a grouped key. Records are read and
 * written through Win32 CreateFile on a path joined to a stream name, with wrappers that turn
 * every failure into 0 or an empty string. The remaining helpers read and write whole files, load
 * a LicenseBuffer from XML and pass data to its VerifyData.
 */
using App.Resources;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using Licensing;

namespace Licensing
{
    internal partial class ComponentLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Encrypts the UTF-16 bytes of e in CBC mode with a fixed key and IV, and returns the
        /// ciphertext as Base64. Because key and IV never change, the output depends only on e and
        /// on the algorithm instance that CreateAlgorithm returns, so the same input gives the same
        /// key on every run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string EncryptText(string e)
        {
            byte[] keyData = new byte[32] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07,
   0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15,
   0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F };
            byte[] Key = keyData;

            byte[] data1 = new byte[16] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07,
   0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
            byte[] IV = data1;

            // Only the mode is set here, so padding and block size are whatever this instance
            // carries. The instance must accept a 32-byte key and a 16-byte IV.
            SymmetricAlgorithm sma = ResourceDecryptor.CreateAlgorithm();
            sma.Mode = CipherMode.CBC;
            ICryptoTransform ct = sma.CreateEncryptor(Key, IV);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Write);
            byte[] data = Encoding.Unicode.GetBytes(e);
            cs.Write(data, 0, data.Length);
            // FlushFinalBlock writes the padded last block into ms; reading ms before this call
            // would miss that block.
            cs.FlushFinalBlock();
            // The bytes are copied out before either stream is closed, so the closes that follow
            // cannot change the result.
            byte[] result = ms.ToArray();
            ms.Close();
            cs.Close();
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// Builds a grouped key from resource string 5028. When e is true, it first refreshes
        /// ContactEmail through ComputeHardwareFingerprint and ignores that call's return value. It
        /// then prepends KeyPrefix and stores the result in LicenseKey2. When e is false, it
        /// touches no static state and only returns the key.
        /// </summary>
        internal static string BuildLicenseKey(bool e)
        {
            if (e)
                ComputeHardwareFingerprint();
            string valor = ResourceDecryptor.GetString(5028);
            if (e && KeyPrefix.Length > 0)
                valor = KeyPrefix + valor;
            valor = ComponentLicenseProvider.EncryptText(valor);
            // The Base64 text is encoded again as UTF-16 little-endian, so every Base64 character
            // gives its own byte followed by a zero byte. The 16 bytes taken below therefore come
            // from the first 8 Base64 characters, alternating with zeros.
            byte[] data = Encoding.Unicode.GetBytes(valor);
            valor = "";
            // Each byte is formatted with the pattern in resource string 1984, and the pieces are
            // appended in byte order.
            for (int i = 0; i < 16; i++)
                valor += data[i].ToString(ResourceDecryptor.GetString(1984));
            // The run is wrapped in resource strings 4636 and 4640, and then string 492 is
            // inserted four times. Each position is counted after the earlier inserts, so the
            // order of the four calls matters. The string must be long enough at each step, or
            // Insert throws ArgumentOutOfRangeException.
            valor = ResourceDecryptor.GetString(4636) + valor + ResourceDecryptor.GetString(4640);
            valor = valor.Insert(9, ResourceDecryptor.GetString(492));
            valor = valor.Insert(14, ResourceDecryptor.GetString(492));
            valor = valor.Insert(19, ResourceDecryptor.GetString(492));
            valor = valor.Insert(24, ResourceDecryptor.GetString(492));
            if (e)
                LicenseKey2 = valor;
            return valor;
        }

        /// <summary>
        /// Derives a machine fingerprint, stores it in ContactEmail and returns it. A
        /// ProductVersion of 29 or more characters is used as the raw value without querying
        /// hardware. Otherwise GetBoardIdentity, GetProcessorId and GetBiosSerial are tried in that
        /// order, moving on only when a call throws, so an empty but successful answer is kept. The
        /// raw value then gets string 5032 appended and KeyPrefix prepended, and goes through the
        /// same encrypt, 16-byte and grouping steps as BuildLicenseKey.
        /// </summary>
        internal static string ComputeHardwareFingerprint()
        {
            ContactEmail = "";
            if (ProductVersion != null && ProductVersion.Length >= 29)
                ContactEmail = ProductVersion;
            else
            {
                try
                {
                    ContactEmail = GetBoardIdentity();
                }
                catch
                {
                    try
                    {
                        ContactEmail = GetProcessorId();
                    }
                    catch
                    {
                        try
                        {
                            ContactEmail = GetBiosSerial();
                        }
                        catch
                        {
                            ContactEmail = "";
                        }
                    }
                }
            }
            ContactEmail = ContactEmail + ResourceDecryptor.GetString(5032);
            if (KeyPrefix.Length > 0)
                ContactEmail = KeyPrefix + ContactEmail;
            // ContactEmail serves as scratch space through every stage, so between these steps it
            // holds intermediate text rather than the finished fingerprint.
            ContactEmail = ComponentLicenseProvider.EncryptText(ContactEmail);
            byte[] data = Encoding.Unicode.GetBytes(ContactEmail);
            ContactEmail = "";
            for (int i = 0; i < 16; i++)
                ContactEmail += data[i].ToString(ResourceDecryptor.GetString(1984));
            ContactEmail = ResourceDecryptor.GetString(4636) + ContactEmail + ResourceDecryptor.GetString(4640);
            ContactEmail = ContactEmail.Insert(9, ResourceDecryptor.GetString(492));
            ContactEmail = ContactEmail.Insert(14, ResourceDecryptor.GetString(492));
            ContactEmail = ContactEmail.Insert(19, ResourceDecryptor.GetString(492));
            ContactEmail = ContactEmail.Insert(24, ResourceDecryptor.GetString(492));
            return ContactEmail;
        }

        /// <summary>
        /// Returns the number of bytes written, 0x21 when WriteFile reports failure, or 0 when
        /// anything throws. Writing an empty text also returns 0, so a caller cannot tell that case
        /// from a thrown failure.
        /// </summary>
        internal static uint WriteSecureRecord(string path, string streamName, string text)
        {
            try
            {
                return WriteAlternateStream(text, path, streamName);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the stored text, or an empty string when the stream cannot be opened or any
        /// other exception occurs, which covers a stream that does not exist yet.
        /// </summary>
        internal static string ReadSecureRecord(string path, string streamName)
        {
            try
            {
                return ReadAlternateStream(path, streamName);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Creates a LicenseBuffer from x, loads the XML text e into it through FromXmlString and
        /// returns it.
        /// </summary>
        internal static ComponentLicenseProvider.LicenseBuffer LoadRsaKey(string e, int x)
        {
            ComponentLicenseProvider.LicenseBuffer buffer = new ComponentLicenseProvider.LicenseBuffer(x);
            buffer.FromXmlString(e);
            return buffer;
        }

        /// <summary>
        /// Passes x and y, in that order, to the buffer's VerifyData and returns its answer;
        /// exceptions from that call are not caught here.
        /// </summary>
        internal static bool VerifySignature(ComponentLicenseProvider.LicenseBuffer e, byte[] x, byte[] y)
        {
            return e.VerifyData(x, y);
        }

        /// <summary>
        /// Reads the whole file into one array sized from the stream length. Read may return fewer
        /// bytes than requested, so the loop keeps advancing offset until count reaches zero. Other
        /// processes may read the file meanwhile but not write it.
        /// </summary>
        internal static byte[] ReadFileBytes(string path)
        {
            byte[] data;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int offset = 0;
                int count = (int)stream.Length;
                data = new byte[count];
                while (count > 0)
                {
                    int read = stream.Read(data, offset, count);
                    offset += read;
                    count -= read;
                }
            }
            return data;
        }

        /// <summary>
        /// FileMode.Create makes a new file or truncates an existing one, so afterwards the file
        /// holds exactly data.
        /// </summary>
        public static void WriteFileBytes(string path, byte[] data)
        {
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Opens path, joined by resource string 4724 to streamName, with GENERIC_READ,
        /// FILE_SHARE_READ and OPEN_EXISTING, so a missing stream fails instead of being created.
        /// </summary>
        private static string ReadAlternateStream(string path, string streamName)
        {
            uint dwFlagsAndAttributes = 0U;
            uint dwCreationDisposition = 3U;
            uint dwShareMode = 1U;
            uint dwDesiredAccess = 0x80000000U;
            string lpFileName = path + ResourceDecryptor.GetString(4724) + streamName;
            uint hFile = CreateFile(lpFileName, dwDesiredAccess, dwShareMode, IntPtr.Zero, dwCreationDisposition, dwFlagsAndAttributes, IntPtr.Zero);
            // A failed CreateFile returns INVALID_HANDLE_VALUE, which is uint.MaxValue when held
            // as a uint.
            if (hFile != uint.MaxValue)
            {
                uint fileSize = GetFileSize(hFile, IntPtr.Zero);
                // The buffer is sized by GetFileSize, and all of it is decoded as ASCII, one
                // character per byte.
                byte[] lpBuffer = new byte[fileSize];
                uint lpNumberOfBytesRead = 0;
                ReadFile(hFile, lpBuffer, fileSize, ref lpNumberOfBytesRead, IntPtr.Zero);
                CloseHandle(hFile);
                return Encoding.ASCII.GetString(lpBuffer, 0, lpBuffer.Length);
            }
            // Throwing with the path lets ReadSecureRecord turn an open failure into an empty
            // string.
            throw new Exception(path);
        }

        /// <summary>
        /// Opens the same joined name with GENERIC_WRITE, FILE_SHARE_WRITE and CREATE_ALWAYS, so
        /// earlier contents are replaced. Text is stored as ASCII, so characters outside that range
        /// become question marks.
        /// </summary>
        private static uint WriteAlternateStream(string text, string path, string streamName)
        {
            uint lpNumberOfBytesWritten = 0;
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            uint hFile = CreateFile(path + ResourceDecryptor.GetString(4724) + streamName, 1073741824U, 2U, IntPtr.Zero, 2U, 0U, IntPtr.Zero);
            bool returnValue = WriteFile(hFile, bytes, (uint)bytes.Length, ref lpNumberOfBytesWritten, IntPtr.Zero);
            CloseHandle(hFile);
            if (!returnValue)
                return 0x21;
            return lpNumberOfBytesWritten;
        }

        /// <summary>
        /// Returns property 5040 from the first instance of WMI class 5036 where that property is
        /// non-empty, querying only on the first call. ExpiryWarned acts as the done flag and is
        /// set even when the query throws, so a failure is not retried and SerialNumber keeps its
        /// earlier value. An instance whose property is missing or null throws inside the loop, is
        /// skipped, and the next instance is tried.
        /// </summary>
        private static string GetBiosSerial()
        {
            if (!ExpiryWarned)
            {
                try
                {
                    string value = string.Empty;
                    ManagementClass managementClass = new ManagementClass(ResourceDecryptor.GetString(5036));
                    foreach (ManagementObject managementObject in managementClass.GetInstances())
                    {
                        if (!(value == string.Empty))
                            break;
                        try
                        {
                            value = managementObject.Properties[ResourceDecryptor.GetString(5040)].Value.ToString();
                            if (value.Length == 0)
                                value = string.Empty;
                            else
                            {
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    SerialNumber = value;
                }
                catch
                {
                }
                ExpiryWarned = true;
            }
            if (SerialNumber == string.Empty)
                SerialNumber = "";
            return SerialNumber;
        }

        /// <summary>
        /// Returns the concatenation of properties 5048, 5052 and 5056 of WMI class 5044, each
        /// taken from the first instance where it is non-null. The result is computed once and
        /// cached in Edition. IsLocked is set before the query, so after a failed query later calls
        /// still return the cached Edition without asking again. A missing property contributes an
        /// empty string instead of failing the whole value.
        /// </summary>
        private static string GetBoardIdentity()
        {
            if (!IsLocked)
            {
                IsLocked = true;
                try
                {
                    ManagementObjectCollection instances = GetWmiInstances(ResourceDecryptor.GetString(5044));
                    Edition = GetFirstPropertyValue(instances, ResourceDecryptor.GetString(5048)) + GetFirstPropertyValue(instances, ResourceDecryptor.GetString(5052)) + GetFirstPropertyValue(instances, ResourceDecryptor.GetString(5056));
                }
                catch
                {
                }
                if (Edition == string.Empty)
                    Edition = "";
            }
            return Edition;
        }

        /// <summary>
        /// Returns an adapter address, computed once and cached in LastError behind the HasNetwork
        /// flag. GetAdapterMacAddress is asked first, and only an empty answer falls back to WMI
        /// class 5060. There, the first instance with boolean property 5064 true and a non-empty
        /// property 5068 supplies the value, upper-cased and with every occurrence of resource
        /// string 4724 removed.
        /// </summary>
        private static string GetPhysicalAdapterMac()
        {
            if (!HasNetwork)
            {
                try
                {
                    string text = GetAdapterMacAddress();
                    if (text.Length == 0)
                    {
                        text = string.Empty;
                        ManagementClass managementClass = new ManagementClass(ResourceDecryptor.GetString(5060));
                        foreach (ManagementObject managementObject in managementClass.GetInstances())
                        {
                            if (!(text == string.Empty))
                                break;
                            try
                            {
                                if (managementObject[ResourceDecryptor.GetString(5064)] != null && (bool)managementObject[ResourceDecryptor.GetString(5064)] && managementObject[ResourceDecryptor.GetString(5068)] != null && managementObject[ResourceDecryptor.GetString(5068)].ToString().Length > 0)
                                {
                                    text = managementObject[ResourceDecryptor.GetString(5068)].ToString().ToUpper();
                                    text = text.Replace(ResourceDecryptor.GetString(4724), "");
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Any exception, including a null from GetAdapterMacAddress failing at
                    // text.Length, skips this assignment. LastError then keeps its earlier value
                    // while HasNetwork is still set.
                    LastError = text;
                }
                catch
                {
                }
                HasNetwork = true;
            }
            if (LastError == string.Empty)
                LastError = "";
            return LastError;
        }

        /// <summary>
        /// Reports whether e is a key in FeatureMap. The entries GetMacAddress adds are two hash
        /// bytes formatted with pattern 1984, and they appear only once its single scan has run.
        /// </summary>
        internal static bool IsRegisteredMac(string e)
        {
            if (FeatureMap.Contains(e))
                return true;
            return false;
        }

        /// <summary>
        /// Picks one wired adapter's address and caches it in Signature, running the scan once per
        /// CacheDirty flag. First it collects property 5084, with string 4724 removed, from WMI
        /// search 5072 results whose property 5076 contains string 5080. It then walks Ethernet,
        /// FastEthernetFx and FastEthernetT interfaces that support IPv4 and records a token for
        /// each address in FeatureMap. Among interfaces whose raw address is in the collected list,
        /// it keeps the one with the lowest IPv4 index.
        /// </summary>
        private static string GetMacAddress()
        {
            if (!CacheDirty)
            {
                try
                {
                    List<string> list = new List<string>();
                    ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(ResourceDecryptor.GetString(5072));
                    foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                    {
                        if (managementObject[ResourceDecryptor.GetString(5076)].ToString().Contains(ResourceDecryptor.GetString(5080)))
                        {
                            string item = managementObject[ResourceDecryptor.GetString(5084)].ToString().Replace(ResourceDecryptor.GetString(4724), "");
                            list.Add(item);
                        }
                    }
                    string text = "";
                    // num starts at int.MaxValue, so the first matching interface always wins. A
                    // later interface replaces it only with a strictly lower index, so on a tie
                    // the earlier one stays.
                    int num = int.MaxValue;
                    string text2 = "";
                    foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        NetworkInterfaceType networkInterfaceType = networkInterface.NetworkInterfaceType;
                        if (networkInterfaceType == NetworkInterfaceType.Ethernet || networkInterfaceType == NetworkInterfaceType.FastEthernetFx || networkInterfaceType == NetworkInterfaceType.FastEthernetT)
                        {
                            if (networkInterface.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                // PhysicalAddress.ToString gives the bytes as uppercase hex digits
                                // with no separators, which is the form compared against the
                                // collected list below.
                                string text3 = networkInterface.GetPhysicalAddress().ToString();
                                try
                                {
                                    if (text3 != null && text3.Length > 0)
                                    {
                                        text2 = "";
                                        if (text3.Length > 0)
                                        {
                                            // Splits the digits into pairs with string 492 between
                                            // them. For 001122AABBCC, Length / 2 = 6 pairs result;
                                            // an odd trailing digit would be dropped by the
                                            // integer division.
                                            for (int i = 0; i < text3.Length / 2; i++)
                                            {
                                                if (i > 0)
                                                    text2 += ResourceDecryptor.GetString(492);
                                                text2 += text3.Substring(i * 2, 2);
                                            }
                                            // Bytes 3 and 11 of the hash of the paired text's
                                            // UTF-16 bytes make the token. An exception here is
                                            // swallowed by the catch below, and the adapter is
                                            // still considered for selection afterwards.
                                            byte[] array = ResourceDecryptor.ComputeHash(Encoding.Unicode.GetBytes(text2));
                                            string text4 = array[3].ToString(ResourceDecryptor.GetString(1984));
                                            text4 += array[11].ToString(ResourceDecryptor.GetString(1984));
                                            FeatureMap.Add(text4, text4);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                                if (list.Contains(text3))
                                {
                                    IPv4InterfaceProperties iPv4Properties = networkInterface.GetIPProperties().GetIPv4Properties();
                                    if (iPv4Properties != null && iPv4Properties.Index < num)
                                    {
                                        num = iPv4Properties.Index;
                                        text = text3;
                                    }
                                }
                            }
                        }
                    }
                    // The chosen address is paired the same way before being cached. If none
                    // matched, or anything threw, GetPhysicalAdapterMac supplies Signature in its
                    // own unpaired form, so a hash taken from Signature differs between the two
                    // sources.
                    text2 = "";
                    if (text.Length > 0)
                    {
                        for (int j = 0; j < text.Length / 2; j++)
                        {
                            if (j > 0)
                                text2 += ResourceDecryptor.GetString(492);
                            text2 += text.Substring(j * 2, 2);
                        }
                        Signature = text2;
                    }
                    else
                        Signature = GetPhysicalAdapterMac();
                }
                catch
                {
                    Signature = GetPhysicalAdapterMac();
                }
                // CacheDirty is set after either path, so later calls return the cached Signature
                // without repeating the scan.
                CacheDirty = true;
                if (Signature == string.Empty)
                    Signature = "";
            }
            return Signature;
        }

        /// <summary>
        /// Returns the named property as text from the first instance of className whose value is
        /// non-null. A null or missing value makes ToString throw, and the loop moves to the next
        /// instance. The first non-null value ends the loop even if its text is empty. An empty
        /// string is returned when no instance has the property or the class query fails.
        /// </summary>
        internal static string QueryWmiProperty(string className, string propertyName)
        {
            string result = "";
            try
            {
                ManagementClass managementClass = new ManagementClass(className);
                foreach (ManagementObject managementObject in managementClass.GetInstances())
                {
                    if (!(result == ""))
                        break;
                    try
                    {
                        result = managementObject[propertyName].ToString();
                        break;
                    }
                    catch
                    {
                        result = "";
                    }
                }
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Applies the same selection as QueryWmiProperty to an already fetched collection, which
        /// lets GetBoardIdentity read several properties from one GetInstances call.
        /// </summary>
        internal static string GetFirstPropertyValue(ManagementObjectCollection instances, string propertyName)
        {
            string result = "";
            try
            {
                foreach (ManagementObject managementObject in instances)
                {
                    if (!(result == ""))
                        break;
                    try
                    {
                        result = managementObject[propertyName].ToString();
                        break;
                    }
                    catch
                    {
                        result = "";
                    }
                }
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Unlike the two helpers above, this method catches nothing, so callers handle failures
        /// themselves, as GetBoardIdentity does with its own try block.
        /// </summary>
        internal static ManagementObjectCollection GetWmiInstances(string className)
        {
            return new ManagementClass(className).GetInstances();
        }
    }
}
