using System;
using System.ComponentModel;
using Encryption;
using Licensing;

namespace Example
{
	/// <summary>
	/// The host program's part: a component licensed by ComponentLicenseProvider, the check at
	/// start-up, the status it leaves, then the component's own check.
	/// </summary>
	[LicenseProvider(typeof(ComponentLicenseProvider))]
	internal class LicensedComponent : Component
	{
	}

	internal static class Program
	{
		private static void Main()
		{
			try
			{
				ComponentLicenseProvider.InitializeLicensing();
				Console.WriteLine("Licence accepted.");
			}
			catch (LicenseException exception)
			{
				Console.WriteLine("Licence refused: " + exception.Message);
			}

			Console.WriteLine("Status: " + LicenseUtilities.Current.Status);
			Console.WriteLine("Storage: " + LicenseUtilities.Current.Storage);
			Console.WriteLine("Location: " + LicenseUtilities.Current.Location);
			try
			{
				LicenseManager.Validate(typeof(LicensedComponent));
				Console.WriteLine("LicensedComponent is licensed.");
			}
			catch (LicenseException exception)
			{
				Console.WriteLine("LicensedComponent is not licensed: " + exception.Message);
			}
		}
	}
}
