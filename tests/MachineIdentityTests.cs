using Licensing;
using Xunit;

namespace Licensing.Tests
{
	public class MachineIdentityTests : LicensingTest
	{
		[Fact]
		public void MachineKeyIsStableAndItsRecordIsSavedUnderIt()
		{
			ComponentLicenseProvider.InitializeLicense(true);
			string key = ComponentLicenseProvider.BuildLicenseKey(false);
			Assert.Equal(key, ComponentLicenseProvider.BuildLicenseKey(false));
			ComponentLicenseProvider.LicenseData record = null;
			ComponentLicenseProvider.ReadRegistryLicense(ref record, null, key);
			Assert.NotNull(record);
			Assert.Equal(ComponentLicenseProvider.BuildLicenseKey(true), ComponentLicenseProvider.LicenseKey2);
			Assert.Equal(ComponentLicenseProvider.ComputeHardwareFingerprint(), ComponentLicenseProvider.ContactEmail);
		}

		[Fact]
		public void FingerprintOfAnotherLengthThanTwentyNineNeverMatches()
		{
			ComponentLicenseProvider.LicenseDecryptor options = new ComponentLicenseProvider.LicenseDecryptor();
			options.Option23 = ComponentLicenseProvider.ComputeKeyThirdCache(options.Option10, options.Option16, options.Option17, options.Option09, options.Option11, options.Option12, true);
			Assert.NotEqual(29, options.Option23.Length);
			bool first = true, second = true, third = true, fourth = true, fifth = true, sixth = true;
			Assert.False(ComponentLicenseProvider.MatchesLicenseKey(6, options, ref second, ref third, ref fourth, ref fifth, ref first, ref sixth));
			Assert.False(first || second || third || fourth || fifth || sixth);
		}
	}
}
