using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using App.Resources;
using Licensing;
using Microsoft.Win32;
using Xunit;

// The component keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Licensing.Tests
{
	[System.ComponentModel.LicenseProvider(typeof(ComponentLicenseProvider))]
	internal class LicensedComponent
	{
	}

	/// <summary>
	/// Removes what a check writes (its records in the registry and in the common data folder),
	/// stops the timers it starts, and clears the flags and the licence place a test sets.
	/// </summary>
	public abstract class LicensingTest : IDisposable
	{
		private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;

		internal static object Call(string method, params object[] args)
		{
			return typeof(ComponentLicenseProvider).GetMethod(method, Hidden).Invoke(null, args);
		}

		internal static FieldInfo HiddenField(Type owner, string name)
		{
			return owner.GetField(name, Hidden | BindingFlags.Public);
		}

		internal static Type TrialReminderType
		{
			get { return typeof(ComponentLicenseProvider).GetNestedType("TrialReminder", BindingFlags.NonPublic); }
		}

		internal static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Encrypts a record's text as LicenseData.Load expects it.
		/// </summary>
		internal static string EncryptRecord(string text)
		{
			SymmetricAlgorithm algorithm = ResourceDecryptor.CreateAlgorithm();
			algorithm.Mode = CipherMode.CBC;
			byte[] plain = Encoding.Unicode.GetBytes(text);
			return Convert.ToBase64String(algorithm.CreateEncryptor(ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes).TransformFinalBlock(plain, 0, plain.Length));
		}

		public void Dispose()
		{
			foreach (string name in Registry.CurrentUser.GetSubKeyNames())
			{
				if (name.StartsWith(ComponentLicenseProvider.LicenseKeyNames.RegistryPath))
					Registry.CurrentUser.DeleteSubKeyTree(name);
			}

			string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + ComponentLicenseProvider.LicenseKeyNames.CommonDataPath;
			foreach (string file in Directory.GetFiles(Path.GetDirectoryName(common), Path.GetFileName(common) + "*"))
				File.Delete(file);

			foreach (FieldInfo timer in new[] { HiddenField(typeof(ComponentLicenseProvider), "ValidationTimer"), HiddenField(TrialReminderType, "ReminderTimer"), HiddenField(typeof(ComponentLicenseProvider.LicenseCheckTask), "RetryTimer") })
			{
				IDisposable running = (IDisposable)timer.GetValue(null);
				if (running != null)
					running.Dispose();

				timer.SetValue(null, null);
			}

			ComponentLicenseProvider.IsActivated = false;
			Encryption.LicenseUtilities.Current.Storage = Encryption.StorageKind.Inbuilt;
			Encryption.LicenseUtilities.Current.Location = "";
		}
	}
}
