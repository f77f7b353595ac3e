using System;
using System.Security.Cryptography;
using System.Text;
using Licensing;
using Xunit;
using LicenseBuffer = Licensing.ComponentLicenseProvider.LicenseBuffer;

namespace Licensing.Tests
{
	public class SignatureTests : LicensingTest
	{
		[Fact]
		public void GenuineMd5SignatureVerifiesAndAChangedByteDoesNot()
		{
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
			{
				LicenseBuffer key = new LicenseBuffer(1024);
				key.ImportParameters(rsa.ExportParameters(false));
				byte[] data = Encoding.Unicode.GetBytes("licence body");
				byte[] signature = rsa.SignData(data, new MD5CryptoServiceProvider());
				Assert.True(ComponentLicenseProvider.VerifySignature(key, data, signature));
				data[3] ^= 1;
				Assert.False(ComponentLicenseProvider.VerifySignature(key, data, signature));
				Assert.False(key.VerifySignatureRaw(new byte[16], new byte[64]));
			}
		}

		[Fact]
		public void WithoutThePublicKeysNoLicenceOrReplyVerifies()
		{
			byte[] signed = new byte[12];
			signed[0] = 4;
			Assert.False(new ComponentLicenseProvider.LicenseDecryptor().VerifyData(signed));
			Assert.False(new ComponentLicenseProvider.LicenseDecryptor().VerifyData(new byte[] { 200, 0, 0, 0, 1 }));
			Assert.False(ComponentLicenseProvider.LicenseDecryptor.ValidateLicense(signed));
			Assert.False(ComponentLicenseProvider.LicenseDecryptor.ValidateLicense(null));
		}

		[Fact]
		public void RawOperationsRoundTripAndRejectWrongInput()
		{
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
			{
				LicenseBuffer key = new LicenseBuffer(1024);
				key.ImportParameters(rsa.ExportParameters(true));
				byte[] message = new byte[128];
				message[5] = 42;
				message[127] = 7;
				Assert.Equal(message, key.DecryptRaw(key.EncryptRaw(message)));
				Assert.Throws<ArgumentException>(() => key.EncryptRaw(new byte[127]));
				byte[] tooLarge = new byte[128];
				for (int i = 0; i < tooLarge.Length; i++)
					tooLarge[i] = 255;

				Assert.Throws<ArgumentException>(() => key.EncryptRaw(tooLarge));
				LicenseBuffer publicOnly = new LicenseBuffer(1024);
				publicOnly.ImportParameters(rsa.ExportParameters(false));
				Assert.Throws<ArgumentException>(() => publicOnly.DecryptRaw(message));
				Assert.Throws<ArgumentException>(() => new LicenseBuffer(1024).EncryptRaw(message));
				Assert.Equal(new byte[] { 0, 0, 1, 2 }, key.PadToLength(new byte[] { 1, 2 }, 4));
				Assert.Equal(new byte[] { 1, 2, 3 }, key.PadToLength(new byte[] { 1, 2, 3 }, 2));
			}
		}
	}
}
