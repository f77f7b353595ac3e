/*
 * Tests how the provider refuses a component when no valid licence file is present, and how
 * licence terms are parsed from pipe-separated Unicode text. They check the exception raised and
 * the status, storage kind and location left in LicenseUtilities.Current.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Text;
using Encryption;
using Licensing;
using Xunit;

namespace Licensing.Tests
{
	public class LicenceCheckTests : LicensingTest
	{
		[Fact]
		public void StartupCheckWithoutLicenceFileRefuses()
		{
			LicenseUtilities.Current.Status = ValidationResult.Valid;
			// With no licence file, startup throws LicenseException carrying the default Option63
			// text and replaces the Valid status with ValidationFailed.
			LicenseException refusal = Assert.Throws<LicenseException>(() => ComponentLicenseProvider.InitializeLicensing());
			Assert.Equal(new ComponentLicenseProvider.LicenseDecryptor().Option63, refusal.Message);
			Assert.Equal(ValidationResult.ValidationFailed, LicenseUtilities.Current.Status);
		}

		[Fact]
		public void ComponentIsRefusedAtRunTimeAndDesignTimeWithoutAFreeLicenceAfterARefusal()
		{
			Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedComponent)));
			Assert.False(LicenseManager.IsValid(typeof(LicensedComponent)));
			LicenseContext runTime = LicenseManager.CurrentContext;
			// The refusal also holds under a design-time licence context.
			LicenseManager.CurrentContext = new DesigntimeLicenseContext();
			try
			{
				Assert.False(LicenseManager.IsValid(typeof(LicensedComponent)));
			}
			finally
			{
				LicenseManager.CurrentContext = runTime;
			}
		}

		[Fact]
		public void UnsignedLicenceFileIsRefusedAndItsPlaceRecorded()
		{
			string path = ComponentLicenseProvider.GetDetailMessage(ComponentLicenseProvider.LicenseKeyNames.Key01);
			byte[] body = Encoding.Unicode.GetBytes(ComponentLicenseProvider.LicenseKeyNames.Key02 + "|Someone");
			// Written as length 4, four zero signature bytes, then the body, so the file splits
			// into a signature and content but fails the signature check.
			using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
			{
				writer.Write(4);
				writer.Write(new byte[4]);
				writer.Write(body);
			}

			try
			{
				LicenseUtilities.Current.Status = ValidationResult.Valid;
				// The file is refused, yet Storage and Location still record the file that was
				// tried.
				Assert.False(LicenseManager.IsValid(typeof(LicensedComponent)));
				Assert.Equal(ValidationResult.ValidationFailed, LicenseUtilities.Current.Status);
				Assert.Equal(StorageKind.HDD, LicenseUtilities.Current.Storage);
				Assert.Equal(path, LicenseUtilities.Current.Location);
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void ReadSetsTheTermsByNameAndKeepsOtherPairs()
		{
			ComponentLicenseProvider.LicenseDecryptor options = new ComponentLicenseProvider.LicenseDecryptor();
			string text = string.Join("|", ComponentLicenseProvider.LicenseKeyNames.Key02, "Someone", ComponentLicenseProvider.LicenseKeyNames.Key04, "20300215", ComponentLicenseProvider.LicenseKeyNames.Key06, "45", ComponentLicenseProvider.LicenseKeyNames.Key08, "net.tcp://127.0.0.1:1/", "Other", "x", "Odd");
			// Key04's date also sets Option29 and clears Option31, and Key06 sets both Option35
			// and the limit of 45. The unknown pair goes into ExtraPairs, and the trailing
			// unpaired Odd is dropped.
			options.Read(Encoding.Unicode.GetBytes(text));
			Assert.Equal("Someone", options.Identifier);
			Assert.True(options.Option29);
			Assert.Equal(new DateTime(2030, 2, 15), options.Option30);
			Assert.False(options.Option31);
			Assert.True(options.Option35);
			Assert.Equal(45, options.Option36);
			Assert.Equal("net.tcp://127.0.0.1:1/", options.Option03);
			Assert.Equal("", options.Option02);
			Assert.Equal("x", options.ExtraPairs["Other"]);
			Assert.False(options.ExtraPairs.ContainsKey("Odd"));
		}
	}
}
