using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using App.Resources;
using Encryption;
namespace Licensing
{
	[DesignTimeVisible(false)]
	internal partial class ComponentLicenseProvider : LicenseProvider
	{
		private const int MarkerValue = 1718264361;
		private const double InvTwoPow31 = 1.0 / 2147483648.0;
		private const double InvTwoPow32 = 1.0 / 4294967296.0;
		private const uint SeedB = 842502087u;
		private const uint SeedC = 3579807591u;
		private const uint SeedD = 273326509u;
		private const uint HighBit30 = 1073741824u;
		private const uint SignBit = 2147483648u;
		private const uint ShiftOne = 1u;
		private const uint ShiftTwo = 2u;
		private const uint StepOne = 1u;
		private const uint StepTwo = 2u;
		private const uint StepThree = 3u;
		private const uint StepFour = 4u;
		internal static object SyncLock;
		internal static object CacheLock;
		private static SortedList KeyCache;
		private static SortedList ValueCache;
		private static bool InLicenseCheck;
		private static bool Activated;
		internal static byte[] Payload;
		private uint randomSeedA;
		private uint randomSeedB;
		private uint randomSeedC;
		private uint randomSeedD;
		private uint bitWord;
		internal static byte[] KeyBytes;
		internal static byte[] IvBytes;
		internal static string KeyPrefix;
		internal static string ProductCodeText;
		private static System.Timers.Timer ValidationTimer;
		private static DateTime LastCheckTime;
		private static byte[] CachedLicenseData;
		private static bool ValidationPending;
		private static string LicenseKey;
		private static string LicenseeName;
		private static string ProductName;
		private static string ProductVersion;
		private static bool TrialMode;
		private static bool OfflineMode;
		private static object StateLock;
		private static bool LicenseRevoked;
		internal static bool IsActivated;
		internal static int RetryCount;
		internal static LicenseDecryptor CurrentStatus;
		private static string ExecutablePath;
		internal static string LicenseKey2;
		internal static string ContactEmail;
		private static string SerialNumber;
		private static bool ExpiryWarned;
		private static string Edition;
		private static bool IsLocked;
		private static string LastError;
		private static bool HasNetwork;
		private static string Signature;
		private static bool CacheDirty;
		private static Hashtable FeatureMap;
		private static string Token;
		private static bool TokenValid;
		private static string Region;
		private static bool RegionSet;
		private static string Salt;
		private static bool SaltSet;
		private static Hashtable ClaimTable;
		private static string Nonce;
		private static bool NonceUsed;
		private static string Checksum;
		private static bool ChecksumValid;
		[DllImport("user32.dll")]
		internal static extern bool EnableWindow(IntPtr hWnd, bool enable);
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint GetModuleFileName([In] IntPtr module, [Out] StringBuilder fileName, [In][MarshalAs(UnmanagedType.U4)] int size);
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool TerminateProcess(IntPtr process, int exitCode);
		[DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		internal static extern IntPtr GetCurrentProcess();
		[DllImport("kernel32", SetLastError = true)]
		private static extern uint GetFileSize(uint file, IntPtr fileSizeHigh);
		[DllImport("kernel32", SetLastError = true)]
		private static extern uint ReadFile(uint file, byte[] buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);
		[DllImport("kernel32", SetLastError = true)]
		private static extern uint CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
		[DllImport("kernel32.dll")]
		private static extern IntPtr CreateFile(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool WriteFile(uint file, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(uint handle);
		[DllImport("iphlpapi.dll", CharSet = CharSet.Ansi)]
		internal static extern int GetAdaptersInfo(IntPtr adapterInfo, ref Int64 size);
		static ComponentLicenseProvider()
		{
			SyncLock = new object();
			CacheLock = new object();
			KeyCache = new SortedList();
			ValueCache = new SortedList();
			InLicenseCheck = false;
			Activated = false;
			Payload = new byte[0];
			// The key buffer holds 32 bytes and the IV buffer 16 bytes; anything that fills them
			// must keep these sizes.
			KeyBytes = new byte[32];
			IvBytes = new byte[16];
			KeyPrefix = "";
			ProductCodeText = "";
			CachedLicenseData = new byte[0];
			ValidationPending = false;
			LicenseKey = String.Empty;
			LicenseeName = String.Empty;
			ProductName = String.Empty;
			ProductVersion = String.Empty;
			TrialMode = false;
			OfflineMode = false;
			StateLock = new object();
			LicenseRevoked = false;
			IsActivated = false;
			RetryCount = -1;
			CurrentStatus = null;
			ExecutablePath = null;
			LicenseKey2 = "";
			ContactEmail = "";
			SerialNumber = "";
			ExpiryWarned = false;
			Edition = "";
			IsLocked = false;
			LastError = "";
			HasNetwork = false;
			Signature = "";
			CacheDirty = false;
			FeatureMap = new Hashtable();
			Token = "";
			TokenValid = false;
			Region = "";
			RegionSet = false;
			Salt = "";
			SaltSet = false;
			ClaimTable = new Hashtable();
			Nonce = "";
			NonceUsed = false;
			Checksum = "";
			ChecksumValid = false;
		}
		private static int GetLicenseMarker() { return 1718264361; }
		private void OnDoWork(object sender, DoWorkEventArgs e)
		{
			object[] args = (object[])e.Argument;
			LicenseContext context = args[0] as LicenseContext;
			Type type = args[1] as Type;
			object instance = args[2];
			bool allowExceptions = (bool)args[3];
			// Holding SyncLock keeps a background check from overlapping InitializeLicensing or
			// the completion handler.
			lock (SyncLock)
			{
				e.Result = CheckLicense(context, type, instance, allowExceptions);
			}
		}
		private void OnWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			lock (SyncLock)
			{
				LicenseUtilities.OnChecked();
			}
		}
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			LicenseUtilities.Requested = true;
			// A nested call made while a check is already running gets an empty-key license at
			// once instead of starting a second check.
			if (InLicenseCheck) return new ProviderLicense(this, "");
			InLicenseCheck = true;
			bool runInBackground = true;
			// At design time the check always runs on the calling thread, so the designer gets the
			// real result.
			if (context != null && context.UsageMode == LicenseUsageMode.Designtime) runInBackground = false;
			if (GetLicenseMarker() != MarkerValue)
			{
				if (runInBackground)
				{
					BackgroundWorker worker = new BackgroundWorker();
					worker.DoWork += new DoWorkEventHandler(OnDoWork);
					worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnWorkCompleted);
					// The array order here must match the casts in OnDoWork: context, type,
					// instance, allowExceptions.
					worker.RunWorkerAsync(new object[] { context, type, instance, allowExceptions });
					// The caller receives an empty-key license straight away; the real result is
					// produced later on the worker thread.
					return new ProviderLicense(this, "");
				}
			}
			License license;
			try
			{
				license = CheckLicense(context, type, instance, allowExceptions);
			}
			finally
			{
				// The guard is cleared only on this synchronous path.
				InLicenseCheck = false;
			}
			LicenseUtilities.OnChecked();
			return license;
		}
		internal static void InitializeLicensing()
		{
			if (!Activated)
			{
				// The flag is set before the lock is taken, so later calls return at once even
				// while the first call is still running.
				Activated = true;
				lock (SyncLock)
				{
					new ComponentLicenseProvider().CheckLicense(null, typeof(LicenseValidator), true, true);
					LicenseUtilities.OnChecked();
				}
			}
		}
		internal static string GetDetailMessage(string name)
		{
			string directory = GetLicenseDirectory(LicenseManager.CurrentContext);
			// The directory is the first format argument; the second is the assembly name joined
			// to the given name.
			return string.Format(ResourceDecryptor.GetString(4912), directory, typeof(ComponentLicenseProvider).Assembly.GetName().Name + ResourceDecryptor.GetString(1776) + name);
		}
		internal static string GetWarningMessage(string name)
		{
			string directory = GetLicenseDirectory(LicenseManager.CurrentContext);
			return string.Format(ResourceDecryptor.GetString(4916), directory, typeof(ComponentLicenseProvider).Assembly.GetName().Name + ResourceDecryptor.GetString(1776) + name);
		}
		internal static string GetTempLicensePath(string name)
		{
			// Same format and name as GetDetailMessage, but rooted in the user's temp folder
			// instead of the assembly's folder.
			return string.Format(ResourceDecryptor.GetString(4912), Path.GetTempPath(), typeof(ComponentLicenseProvider).Assembly.GetName().Name + ResourceDecryptor.GetString(1776) + name);
		}
		internal static string HashText(string text)
		{
			// Null and empty text both map to the empty string rather than to a hash of no bytes.
			if (text == null || text.Length == 0) return string.Empty;
			// Encoding.Default is the machine's ANSI code page, so text outside ASCII can hash
			// differently on machines with other regional settings.
			byte[] bytes = Encoding.Default.GetBytes(text);
			byte[] hash = ResourceDecryptor.ComputeHash(bytes);
			// BitConverter.ToString writes uppercase hex pairs joined by hyphens; the Replace
			// works on that form.
			return BitConverter.ToString(hash).Replace(ResourceDecryptor.GetString(492), "");
		}
		internal static string GetLicenseDirectory(LicenseContext context)
		{
			string path = null;
			// With a designer context, the type resolution service reports where the assembly
			// really lives, which can differ from where it was loaded.
			if (context != null)
			{
				ITypeResolutionService service = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
				if (service != null) path = Path.GetDirectoryName(service.GetPathOfAssembly(typeof(ComponentLicenseProvider).Assembly.GetName()));
			}
			if (path != null) return path;
			// CodeBase is a URI-style location. When it starts with the expected prefix, that
			// prefix is stripped to leave a file path; otherwise the loaded module's full path is
			// used.
			path = typeof(ComponentLicenseProvider).Assembly.CodeBase;
			if (path.StartsWith(ResourceDecryptor.GetString(4920))) path = path.Replace(ResourceDecryptor.GetString(4920), ""); else path = typeof(ComponentLicenseProvider).Module.FullyQualifiedName;
			return Path.GetDirectoryName(path);
		}
		internal void SeedRandom(int seed)
		{
			// Only the first state word comes from the caller; the other three are fixed
			// constants, so the state is never all zero and the generator cannot get stuck. Call
			// this before NextRandom.
			randomSeedA = (uint)seed;
			randomSeedB = SeedB;
			randomSeedC = SeedC;
			randomSeedD = SeedD;
		}
		internal int NextRandom()
		{
			// One xorshift step over a 128-bit state held in four words: shift left 11, then
			// combine with the newest word shifted right 19 and the temporary shifted right 8. The
			// sequence depends only on the seed, so equal seeds give equal output.
			uint t = randomSeedA ^ (randomSeedA << 11);
			randomSeedA = randomSeedB;
			randomSeedB = randomSeedC;
			randomSeedC = randomSeedD;
			randomSeedD = randomSeedD ^ (randomSeedD >> 19) ^ (t ^ (t >> 8));
			// Masking clears the sign bit, so the value always fits a non-negative int. The
			// all-ones value 2147483647 is drawn again, so results fall in 0 to 2147483646.
			uint value = randomSeedD & 2147483647u;
			if (value == 2147483647u) return NextRandom();
			return (int)value;
		}
	}
}
