/*
 * Writes one license record to several stores in turn: registry keys under the current user, a
 * file beside the component's assembly, a folder in Documents and on some drives, and a file under
 * common application data. Each store is written inside its own empty catch, so a failure at one
 * store is silently ignored and the next is still tried. Every copy comes from license.Save with
 * the same KeyBytes and IvBytes.
 */
#pragma warning disable 1591
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using Microsoft.Win32;
using App.Resources;

namespace Licensing
{
	internal partial class ComponentLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// The license is passed by ref but is only read here, through Save. When keyName is null
		/// or empty, the record is stored under LicenseKey2.
		/// </summary>
		internal static void SaveLicense(ref ComponentLicenseProvider.LicenseData license, Type type, bool saveUnderContact, string keyName)
		{
			string licenseName = ComponentLicenseProvider.LicenseKeyNames.RegistryPath == null ? LicenseKey2 : LicenseKey2;
			licenseName = LicenseKey2;
			if (keyName != null && keyName.Length > 0)
			{
				licenseName = keyName;
			}
			if (saveUnderContact)
			{
				// The contact copy uses ContactEmail instead of licenseName for the subkey path.
				// The key is opened read-only, created only if absent, and then reopened writable.
				try
				{
					string rootPath = ComponentLicenseProvider.LicenseKeyNames.RegistryPath;
					string subPath = ContactEmail + ResourceDecryptor.GetString(612);
					RegistryKey registryKey = Registry.CurrentUser;
					RegistryKey contactKey = registryKey.OpenSubKey(rootPath + subPath, false);
					if (contactKey == null)
					{
						registryKey = Registry.CurrentUser;
						registryKey.CreateSubKey(rootPath + subPath);
					}
					registryKey = Registry.CurrentUser;
					contactKey = registryKey.OpenSubKey(rootPath + subPath, true);
					if (contactKey != null)
					{
						string value = license.Save(KeyBytes, IvBytes);
						contactKey.SetValue(ResourceDecryptor.GetString(1924), value);
						contactKey.Close();
					}
				}
				catch
				{
				}
			}
			try
			{
				string rootPath = ComponentLicenseProvider.LicenseKeyNames.RegistryPath;
				string subPath = licenseName + ResourceDecryptor.GetString(612);
				RegistryKey registryKey = Registry.CurrentUser;
				// Same open, create, reopen sequence as the contact copy, but keyed by
				// licenseName.
				RegistryKey licenseKey = registryKey.OpenSubKey(rootPath + subPath, false);
				if (licenseKey == null)
				{
					registryKey = Registry.CurrentUser;
					registryKey.CreateSubKey(rootPath + subPath);
				}
				registryKey = Registry.CurrentUser;
				licenseKey = registryKey.OpenSubKey(rootPath + subPath, true);
				if (licenseKey != null)
				{
					string value = license.Save(KeyBytes, IvBytes);
					licenseKey.SetValue(ResourceDecryptor.GetString(1924), value);
					licenseKey.Close();
				}
			}
			catch
			{
			}
			try
			{
				// Runs only when the assembly location is non-empty and names an existing file.
				// The record then goes into that file's directory.
				if (ResourceDecryptor.GetLocation(type.Assembly).ToString().Length > 0 && File.Exists(ResourceDecryptor.GetLocation(type.Assembly).ToString()))
				{
					WriteSecureRecord(Path.GetDirectoryName(ResourceDecryptor.GetLocation(type.Assembly).ToString()), licenseName, license.Save(KeyBytes, IvBytes));
				}
			}
			catch
			{
			}
			try
			{
				// For a name starting with 'L' (76), 76 & 255 is 76; that is above 26, so 76 & 15
				// gives 12; adding 64 gives 76. An empty licenseName makes the index throw, so the
				// Documents and drive copies are all skipped.
				int startLetter = (int)Encoding.UTF8.GetBytes(licenseName)[0];
				startLetter &= 255;
				if (startLetter > 26)
				{
					startLetter &= 15;
				}
				startLetter += 64;
				string encrypted = license.Save(KeyBytes, IvBytes);
				TryWriteToFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), licenseName, encrypted, startLetter);
				DriveInfo[] drives = DriveInfo.GetDrives();
				foreach (DriveInfo driveInfo in drives)
				{
					try
					{
						// A drive that is not ready or throws is skipped without stopping the
						// loop.
						if (driveInfo.IsReady && driveInfo.DriveFormat == ResourceDecryptor.GetString(4940) && driveInfo.DriveType.ToString().ToUpper() == ResourceDecryptor.GetString(4944))
						{
							TryWriteToFolder(driveInfo.Name, licenseName, encrypted, startLetter);
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
			try
			{
				// FileMode.Create overwrites any earlier file. The record is written as UTF-16
				// bytes.
				FileStream fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + ComponentLicenseProvider.LicenseKeyNames.CommonDataPath + licenseName, FileMode.Create, FileAccess.ReadWrite);
				byte[] bytes = Encoding.Unicode.GetBytes(license.Save(KeyBytes, IvBytes));
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Close();
			}
			catch
			{
			}
		}

		private static void TryWriteToFolder(string rootFolder, string licenseName, string encrypted, int startLetter)
		{
			try
			{
				// The letter is incremented before first use, so a start of 76 tries 77 first.
				// After 90 it wraps to 65, covering all 26 letters once.
				byte letter = (byte)startLetter;
				for (int attempt = 0; attempt < 26; attempt++)
				{
					letter += 1;
					if (letter > 90)
					{
						letter = 65;
					}
					string[] directories = Directory.GetDirectories(rootFolder, Encoding.ASCII.GetString(new byte[]
					{
						letter
					}) + ResourceDecryptor.GetString(1656));
					if (directories != null && directories.Length != 0)
					{
						try
						{
							// Only the first matching directory is used. A successful write ends
							// the search; a failed write moves on to the next letter.
							WriteSecureRecord(directories[0], licenseName, encrypted);
							break;
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}
		}
	}
}
