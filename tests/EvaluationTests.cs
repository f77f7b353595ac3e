/*
 * Tests evaluation records and evaluation limits, reaching private members of
 * ComponentLicenseProvider through the Call and HiddenField helpers of LicensingTest. They cover
 * saving and reading LicenseData records and the pipe-separated name/value text its Load parses.
 * They also cover expiry by date or by usage count, the trial reminder callback and the clock
 * guard.
 */
using System;
using System.IO;
using System.Reflection;
using Encryption;
using Licensing;
using Xunit;
using LicenseData = Licensing.ComponentLicenseProvider.LicenseData;
using LicenseDecryptor = Licensing.ComponentLicenseProvider.LicenseDecryptor;
using Names = Licensing.ComponentLicenseProvider.LicenseKeyNames;

namespace Licensing.Tests
{
	public class EvaluationTests : LicensingTest
	{
		/// <summary>
		/// Invokes the provider's CheckEvaluation for LicensedComponent and returns the status it
		/// reports.
		/// </summary>
		private static ValidationResult CheckEvaluation(LicenseDecryptor options)
		{
			return (ValidationResult)Call("CheckEvaluation", options, typeof(LicensedComponent));
		}

		[Fact]
		public void SavedRecordIsFoundByTheReadersAndDecrypts()
		{
			LicenseData record = new LicenseData();
			record.ValueB = 5;
			// Saving under the name TestRecord must write the record where both the registry
			// reader and the common reader find it.
			ComponentLicenseProvider.SaveLicense(ref record, typeof(LicensedComponent), true, "TestRecord");
			LicenseData fromRegistry = null;
			LicenseData fromCommon = null;
			ComponentLicenseProvider.ReadRegistryLicense(ref fromRegistry, null, "TestRecord");
			ComponentLicenseProvider.ReadCommonLicense(ref fromCommon, null, "TestRecord");
			Assert.NotNull(fromRegistry);
			Assert.NotNull(fromCommon);
			// Round trip with the shared key and IV: Load must accept what Save produced.
			Assert.True(new LicenseData().Load(record.Save(ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes), ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes));
		}

		[Fact]
		public void LoadReadsNamedPairsAndKeepsDefaultsForTheRest()
		{
			LicenseData record = new LicenseData();
			// Key28 appears twice and the later value, 8, wins. The pair named Unknown is skipped,
			// and the trailing Key37 has no value. Fields that no pair sets keep their defaults,
			// such as ValueC = 1 and EndDate = 1700-01-01.
			string text = string.Join("|", Names.Key28, "7", "Unknown", "3", Names.Key31, "123", Names.Key28, "8", Names.Key32, "20240131", Names.Key34, "key", Names.Key36, App.Resources.ResourceDecryptor.GetString(1924), Names.Key37);
			Assert.True(record.Load(EncryptRecord(text), ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes));
			Assert.Equal(8, record.ValueB);
			Assert.Equal(123UL, record.Timestamp);
			Assert.Equal(new DateTime(2024, 1, 31), record.StartDate);
			Assert.Equal("key", record.KeyData);
			Assert.True(record.Flag);
			Assert.Equal("", record.EncodedVersion);
			Assert.Equal(1, record.ValueC);
			Assert.Equal(new DateTime(1700, 1, 1), record.EndDate);
		}

		[Fact]
		public void LoadRejectsBadInput()
		{
			LicenseData record = new LicenseData();
			// Malformed base64 throws instead of returning false.
			Assert.ThrowsAny<FormatException>(() => record.Load("not base64!", ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes));
			// A non-numeric Key27 value makes Load return false, but Key28, read before it, has
			// already been applied.
			Assert.False(record.Load(EncryptRecord(string.Join("|", Names.Key28, "9", Names.Key27, "many")), ComponentLicenseProvider.KeyBytes, ComponentLicenseProvider.IvBytes));
			Assert.Equal(9, record.ValueB);
			// The literal text true is not accepted by ParseBool.
			Assert.False(record.ParseBool("true"));
		}

		[Fact]
		public void ParseDateReadsEightDigitsAndAppendValueTakesOnlyKnownTypes()
		{
			LicenseData record = new LicenseData();
			// Only the first eight characters are read, as yyyyMMdd; a seven-character input
			// throws.
			Assert.Equal(new DateTime(2024, 12, 31), record.ParseDate("20241231 and more"));
			Assert.ThrowsAny<ArgumentException>(() => record.ParseDate("2024123"));
			// AppendValue rejects a double and a null string.
			Assert.ThrowsAny<Exception>(() => record.AppendValue(1.5));
			Assert.ThrowsAny<Exception>(() => record.AppendValue((string)null));
		}

		[Fact]
		public void EvaluationEndsWhenItsDaysHavePassed()
		{
			LicenseDecryptor options = new LicenseDecryptor();
			// Option31 with Option32 = 0 counts as expired. Option14 reports that as
			// LicenseRejected, and Option32 = 20 keeps the evaluation running.
			options.Option31 = true;
			options.Option32 = 0;
			Assert.Equal(ValidationResult.EvaluationExpired, CheckEvaluation(options));
			options.Option14 = true;
			Assert.Equal(ValidationResult.LicenseRejected, CheckEvaluation(options));
			options.Option32 = 20;
			Assert.Equal(ValidationResult.Evaluation, CheckEvaluation(options));
		}

		[Fact]
		public void WithOption40EveryLockMustExpireWithoutItAnyOne()
		{
			LicenseDecryptor options = new LicenseDecryptor();
			options.Option31 = true;
			// Option35 with a limit of 0 expires the usage counter. With Option40 left at its
			// default, that one expiry does not end the evaluation; clearing Option40 makes it
			// enough.
			options.Option35 = true;
			options.Option36 = 0;
			Assert.Equal(ValidationResult.Evaluation, CheckEvaluation(options));
			options.Option40 = false;
			Assert.Equal(ValidationResult.EvaluationExpired, CheckEvaluation(options));
		}

		[Fact]
		public void TrialReminderCountsMinutesAndEndsTheEvaluation()
		{
			LicenseDecryptor options = new LicenseDecryptor();
			options.Option35 = true;
			options.Option36 = 60;
			LicenseData state = new LicenseData();
			state.ValueB = 58;
			ComponentLicenseProvider.EvaluationCounters counters = new ComponentLicenseProvider.EvaluationCounters();
			counters.Enabled = 1;
			// A temporary file serves as the HDD licence location, so its removal at expiry can be
			// observed.
			string licence = Path.GetTempFileName();
			LicenseUtilities.Current.Storage = StorageKind.HDD;
			LicenseUtilities.Current.Location = licence;
			LicenseUtilities.Current.Status = ValidationResult.Evaluation;
			ComponentLicenseProvider.IsActivated = true;
			try
			{
				// The reminder is built by reflection from state, options, counters, an uncounted
				// flag and the owner type. Starting at 58 of 60, the first call only counts to 59.
				// The second reaches 60, expires the counter, sets EvaluationExpired and deletes
				// the file. Because IsActivated is set and the message and process-ending options
				// are on by default, it also creates RetryTimer.
				object reminder = Activator.CreateInstance(TrialReminderType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { state, options, counters, false, typeof(LicensedComponent) }, null);
				MethodInfo checkTrial = TrialReminderType.GetMethod("CheckTrial", BindingFlags.NonPublic | BindingFlags.Instance);
				checkTrial.Invoke(reminder, new object[] { null });
				Assert.Equal(59, LicenseUtilities.Current.Usage);
				Assert.Equal(0, counters.Expired);
				Assert.Equal(ValidationResult.Evaluation, LicenseUtilities.Current.Status);
				Assert.True(File.Exists(licence));
				checkTrial.Invoke(reminder, new object[] { null });
				Assert.Equal(60, state.ValueB);
				Assert.Equal(1, counters.Expired);
				Assert.Equal(ValidationResult.EvaluationExpired, LicenseUtilities.Current.Status);
				Assert.False(File.Exists(licence));
				Assert.NotNull(ComponentLicenseProvider.LicenseCheckTask.RetryTimer);
			}
			finally
			{
				// Deleted here as well in case the test fails before the expiry removes it.
				File.Delete(licence);
			}
		}

		[Fact]
		public void ClockGuardEndsTheProcessWhenItFiresTooSoon()
		{
			FieldInfo lastCheck = HiddenField(typeof(ComponentLicenseProvider), "LastCheckTime");
			// A last check two seconds ago is accepted and resets LastCheckTime to now, so the
			// immediate second call counts as too soon.
			lastCheck.SetValue(null, DateTime.Now.AddSeconds(-2));
			Call("CheckClockRollback", null, null);
			Assert.True(DateTime.Now - (DateTime)lastCheck.GetValue(null) < TimeSpan.FromSeconds(1));
			// Under Mono the kernel32 call that ends the process fails, which shows it was made.
			TargetInvocationException ended = Assert.Throws<TargetInvocationException>(() => Call("CheckClockRollback", null, null));
			Assert.True(ended.InnerException is DllNotFoundException || ended.InnerException is EntryPointNotFoundException, ended.InnerException.ToString());
		}
	}
}
