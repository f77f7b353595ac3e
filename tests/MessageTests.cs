using Licensing;
using Xunit;

namespace Licensing.Tests
{
	/// <summary>
	/// A shown message that ends the process first starts LicenseCheckTask's retry timer, so the
	/// timer shows whether a message was shown. Without a display the message box fails and the
	/// code goes on.
	/// </summary>
	public class MessageTests : LicensingTest
	{
		[Fact]
		public void MessageShowsAndTheRetryTaskRunsWithoutADisplay()
		{
			ComponentLicenseProvider.ShowMessage("licence message");
			new ComponentLicenseProvider.LicenseCheckTask().Run(null);
			ComponentLicenseProvider.IsActivated = true;
			Call("ShowLicenseError", new ComponentLicenseProvider.LicenseDecryptor());
			Assert.NotNull(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
		}

		[Fact]
		public void EachMessageIsShownOnlyWhenItsOptionIsOn()
		{
			ComponentLicenseProvider.IsActivated = true;
			ComponentLicenseProvider.LicenseDecryptor options = new ComponentLicenseProvider.LicenseDecryptor();
			options.Option52 = false;
			Call("ShowLicenseError", options);
			Assert.Null(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
			Call("ShowTrialError", options);
			Assert.NotNull(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
			ComponentLicenseProvider.LicenseCheckTask.RetryTimer = null;
			options.Option53 = false;
			Call("ShowTrialError", options);
			Assert.Null(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
			options.Option52 = true;
			options.Option43 = false;
			Call("ShowLicenseError", options);
			Assert.Null(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
		}

		[Fact]
		public void BytesMatchOnlyWithinBothArrays()
		{
			byte[] nonce = { 1, 2, 3 };
			byte[] body = { 0, 1, 2, 3 };
			Assert.Equal(true, Call("BytesMatchAt", nonce, body, 0, 1, 3));
			Assert.Equal(false, Call("BytesMatchAt", nonce, body, 0, 0, 3));
			Assert.Equal(false, Call("BytesMatchAt", nonce, body, 0, 2, 3));
			Assert.Equal(true, Call("BytesMatchAt", nonce, body, 3, 4, 0));
		}
	}
}
