using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Numerics;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Encryption;

namespace Licensing
{
	internal partial class ComponentLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// The licence file beside the assembly must carry a genuine signature; its signed body then
		/// decides the hardware lock, the expiry date, the licence servers and the evaluation period,
		/// in that order. The first that fails gives the result and shows its message.
		/// </summary>
		private License CheckLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			LicenseDecryptor options = new LicenseDecryptor();
			CurrentStatus = options;
			InitializeLicense(false);
			ValidationResult result = ValidationResult.ValidationFailed;
			string path = GetDetailMessage(LicenseKeyNames.Key01);
			byte[] data = null;
			if (File.Exists(path))
			{
				data = ReadFileBytes(path);
				LicenseUtilities.Current.Storage = StorageKind.HDD;
				LicenseUtilities.Current.Location = path;
			}

			if (data == null || !options.VerifyData(data))
			{
				ShowLicenseError(options);
			}
			else
			{
				// VerifyData has read the layout: an Int32 signature length, the signature, then
				// the signed body.
				int signatureLength = BitConverter.ToInt32(data, 0);
				byte[] body = new byte[data.Length - 4 - signatureLength];
				Array.Copy(data, 4 + signatureLength, body, 0, body.Length);
				options.Read(body);
				result = CheckLicenseTerms(options, body, type);
			}

			LicenseUtilities.Current.Status = result;
			if (result == ValidationResult.Valid || result == ValidationResult.Evaluation)
				return new ProviderLicense(instance, options.Identifier);

			if (allowExceptions)
				throw new LicenseException(type, instance, options.Option63);

			return null;
		}

		private static ValidationResult CheckLicenseTerms(LicenseDecryptor options, byte[] body, Type type)
		{
			ValidationResult result = ValidationResult.ValidationFailed;
			if (options.Option23 != LicenseKeyNames.Key14)
			{
				bool[] matched = new bool[6];
				bool matches;
				try
				{
					matches = MatchesLicenseKey(options.Option25, options, ref matched[0], ref matched[1], ref matched[2], ref matched[3], ref matched[4], ref matched[5]);
				}
				catch
				{
					matches = false;
				}

				if (!matches)
				{
					ShowLicenseError(options);
					return ValidationResult.ValidationFailed;
				}
			}

			if (options.Option29 && DateTime.Now > options.Option30)
			{
				ShowTrialError(options);
				return ValidationResult.EvaluationExpired;
			}

			if (options.Option02.Length > 0 && !ValidateWithLicenseServer(KeyBytes, IvBytes, body, options, options, ref result, false))
				return result;

			string sessionId;
			if (options.Option03.Length > 0 && !ValidateViaTcp(KeyBytes, IvBytes, options, options, ref result, false, false, out sessionId, SecurityMode.None, null))
				return result;

			if (options.Option31 || options.Option35)
				return CheckEvaluation(options, type);

			return ValidationResult.Valid;
		}

		/// <summary>
		/// The evaluation record is read from every store, the newest one kept, and saved back to
		/// all of them. The days lock and the run-time lock each count as one lock; with Option40
		/// the evaluation ends when every lock has expired, without it when any one has.
		/// </summary>
		private static ValidationResult CheckEvaluation(LicenseDecryptor options, Type type)
		{
			BuildLicenseKey(true);
			LicenseData record = null;
			ReadRegistryLicenses(ref record, null, true);
			ReadAssemblyLicense(ref record, type, null);
			ReadCommonLicenses(ref record, null, true);
			if (record == null)
				record = new LicenseData();

			EvaluationCounters counters = new EvaluationCounters();
			DateTime now = DateTime.Now;
			bool clockBack = now < record.LastDate;
			if (options.Option31)
			{
				counters.Enabled++;
				if (!record.Flag || clockBack || now >= record.StartDate.AddDays(options.Option32))
					counters.Expired++;
			}

			bool counted = false;
			if (options.Option35)
			{
				counters.Enabled++;
				if (record.ValueB >= options.Option36)
				{
					counters.Expired++;
					counted = true;
				}
			}

			bool expired = options.Option40 ? counters.Enabled <= counters.Expired : counters.Expired > 0;
			if (!clockBack)
				record.LastDate = now.Date;

			if (expired)
			{
				record.Flag = false;
				record.EndDate = now.Date;
			}

			record.Timestamp = (ulong)now.Ticks;
			SaveLicense(ref record, type, true, null);
			LicenseUtilities.Current.Usage = record.ValueB;
			if (expired)
			{
				ShowTrialError(options);
				return options.Option14 ? ValidationResult.LicenseRejected : ValidationResult.EvaluationExpired;
			}

			if (options.Option35)
				new TrialReminder(record, options, counters, counted, type);

			// Two clock guards would fire within a second of each other, so an earlier one stops.
			if (ValidationTimer != null)
				ValidationTimer.Dispose();

			ValidationTimer = new System.Timers.Timer(options.Option24 * 1000);
			ValidationTimer.Elapsed += CheckClockRollback;
			LastCheckTime = DateTime.Now;
			ValidationTimer.Start();
			return ValidationResult.Evaluation;
		}

		/// <summary>
		/// A periodic server check keeps running while the server answers; no reply is a failure and
		/// a first byte of 1 a refusal, as ValidateWithLicenseServer reads them. Either stops the
		/// timer and shows its message.
		/// </summary>
		private static void OnSessionReply(byte[] response, System.Threading.Timer timer, LicenseDecryptor messages)
		{
			if (response != null && response.Length > 0 && response[0] != 1)
				return;

			if (timer != null)
				timer.Dispose();

			if (response == null || response.Length == 0)
				ShowLicenseError(messages);
			else
				ShowTrialError(messages);
		}

		/// <summary>
		/// Layout: the kind byte, the 8-byte nonce, the 16-byte session GUID, the 4-byte session
		/// code, then any extra bytes.
		/// </summary>
		private static byte[] BuildSessionRequest(byte kind, ulong nonce, Guid sessionGuid, int sessionCode, byte[] extra)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(kind);
			writer.Write(nonce);
			writer.Write(sessionGuid.ToByteArray());
			writer.Write(sessionCode);
			writer.Write(extra);
			writer.Close();
			return stream.ToArray();
		}

		internal class EvaluationCounters
		{
			internal int Enabled;
			internal int Expired;
		}

		private partial class TrialReminder
		{
			internal static System.Threading.Timer ReminderTimer;
			private LicenseData state;
			private LicenseDecryptor options;
			private EvaluationCounters counters;
			private bool counted;
			private Type ownerType;

			/// <summary>
			/// Counts one minute of run time on every tick.
			/// </summary>
			internal TrialReminder(LicenseData state, LicenseDecryptor options, EvaluationCounters counters, bool counted, Type ownerType)
			{
				this.state = state;
				this.options = options;
				this.counters = counters;
				this.counted = counted;
				this.ownerType = ownerType;
				ReminderTimer = new System.Threading.Timer(new TimerCallback(CheckTrial), null, 60000, 60000);
			}
		}

		internal partial class LicenseDecryptor
		{
			/// <summary>
			/// The signed body of a licence file is UTF-16 text of name|value pairs. Key02 to Key08
			/// set the identifier, the hardware id, the expiry date (yyyyMMdd), the evaluation days,
			/// the run-time minutes, the HTTP server and the net.tcp server; other names go to
			/// ExtraPairs.
			/// </summary>
			internal void Read(byte[] content)
			{
				if (LookupTables.KeyIndexes == null)
				{
					string[] names = { LicenseKeyNames.Key02, LicenseKeyNames.Key03, LicenseKeyNames.Key04, LicenseKeyNames.Key05, LicenseKeyNames.Key06, LicenseKeyNames.Key07, LicenseKeyNames.Key08 };
					Dictionary<string, int> indexes = new Dictionary<string, int>();
					for (int i = 0; i < names.Length; i++)
						indexes[names[i]] = i;

					LookupTables.KeyIndexes = indexes;
				}

				string[] pairs = System.Text.Encoding.Unicode.GetString(content).Split('|');
				for (int i = 0; i + 1 < pairs.Length; i += 2)
				{
					string value = pairs[i + 1];
					int index;
					if (!LookupTables.KeyIndexes.TryGetValue(pairs[i], out index))
						index = -1;

					switch (index)
					{
						case 0:
							Identifier = value;
							break;
						case 1:
							Option23 = value;
							break;
						case 2:
							Option29 = true;
							Option30 = new LicenseData().ParseDate(value);
							break;
						case 3:
							Option31 = true;
							Option32 = Convert.ToInt32(value);
							break;
						case 4:
							Option35 = true;
							Option36 = Convert.ToInt32(value);
							break;
						case 5:
							Option02 = value;
							break;
						case 6:
							Option03 = value;
							break;
						default:
							ExtraPairs[pairs[i]] = value;
							break;
					}
				}
			}
		}

		/// <summary>
		/// A whole number held in 32-bit words, lowest word first; the arithmetic is handed to
		/// System.Numerics.BigInteger.
		/// </summary>
		internal partial class LicenseBlob
		{
			/// <summary>
			/// Reads big-endian bytes, most significant first.
			/// </summary>
			public LicenseBlob(byte[] data)
			{
				wordCount = (uint)Math.Max(1, (data.Length + 3) / 4);
				words = new uint[wordCount];
				for (int i = 0; i < data.Length; i++)
					words[i / 4] |= (uint)data[data.Length - 1 - i] << (8 * (i % 4));

				while (wordCount > 1 && words[wordCount - 1] == 0)
					wordCount--;
			}

			public static bool operator >=(LicenseBlob left, LicenseBlob right)
			{
				return left.ToBigInteger() >= right.ToBigInteger();
			}

			public static bool operator <=(LicenseBlob left, LicenseBlob right)
			{
				return left.ToBigInteger() <= right.ToBigInteger();
			}

			public LicenseBlob ModPow(LicenseBlob exponent, LicenseBlob modulus)
			{
				byte[] result = BigInteger.ModPow(ToBigInteger(), exponent.ToBigInteger(), modulus.ToBigInteger()).ToByteArray();
				Array.Reverse(result);
				return new LicenseBlob(result);
			}

			/// <summary>
			/// Big-endian, without leading zero bytes; zero is one byte.
			/// </summary>
			public byte[] ToByteArray()
			{
				int length = (int)wordCount * 4;
				while (length > 1 && (byte)(words[(length - 1) / 4] >> (8 * ((length - 1) % 4))) == 0)
					length--;

				byte[] result = new byte[length];
				for (int i = 0; i < length; i++)
					result[length - 1 - i] = (byte)(words[i / 4] >> (8 * (i % 4)));

				return result;
			}

			private BigInteger ToBigInteger()
			{
				byte[] bytes = ToByteArray();
				Array.Reverse(bytes);
				// A trailing zero byte keeps the little-endian value positive.
				Array.Resize(ref bytes, bytes.Length + 1);
				return new BigInteger(bytes);
			}
		}

		/// <summary>
		/// The Windows IP_ADAPTER_INFO layout as far as the adapter address.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		internal struct NativeAdapterInfo
		{
			internal IntPtr Next;
			internal int ComboIndex;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			internal string AdapterName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
			internal string Description;
			internal uint AddressLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			internal byte[] Address;
		}

		/// <summary>
		/// The HTTP client of the licence server: every call opens a channel at the address and
		/// closes it again.
		/// </summary>
		internal class SymmetricCipher
		{
			private string address;

			internal SymmetricCipher(string address)
			{
				this.address = address;
			}

			internal byte[] Transform(byte[] data)
			{
				ChannelFactory<IByteTransformService> factory = new ChannelFactory<IByteTransformService>(new BasicHttpBinding(), new EndpointAddress(address));
				try
				{
					return factory.CreateChannel().Transform(data);
				}
				finally
				{
					factory.Abort();
				}
			}
		}

		/// <summary>
		/// Asks the HTTP licence server again on every tick of checkTimer.
		/// </summary>
		internal class LicenseMonitor
		{
			internal static LicenseMonitor Current;
			internal System.Threading.Timer checkTimer;
			private ulong nonce;
			private byte[] machineKey;
			private Guid sessionGuid;
			private int sessionCode;
			private string address;
			private LicenseDecryptor messages;

			internal LicenseMonitor(ulong nonce, byte[] machineKey, Guid sessionGuid, int sessionCode, string address, int intervalSeconds, LicenseDecryptor messages)
			{
				this.nonce = nonce;
				this.machineKey = machineKey;
				this.sessionGuid = sessionGuid;
				this.sessionCode = sessionCode;
				this.address = address;
				this.messages = messages;
			}

			internal void DisposeTimer()
			{
				if (checkTimer != null)
					checkTimer.Dispose();
			}

			internal void OnCheck(object stateInfo)
			{
				byte[] response = null;
				try
				{
					response = new SymmetricCipher(address).Transform(BuildSessionRequest(1, nonce, sessionGuid, sessionCode, machineKey));
				}
				catch
				{
				}

				OnSessionReply(response, checkTimer, messages);
			}
		}

		/// <summary>
		/// A session with the net.tcp licence server, renewed on every tick of RenewTimer and
		/// released when the process exits.
		/// </summary>
		internal class ServiceLicenseSession
		{
			private static Dictionary<string, ServiceLicenseSession> Sessions = new Dictionary<string, ServiceLicenseSession>();
			internal string EndpointUri;
			internal NetTcpBinding Binding;
			internal NetworkCredential Credential;
			internal string SessionId;
			internal System.Threading.Timer RenewTimer;
			private ulong nonce;
			private Guid sessionGuid;
			private int sessionCode;
			private LicenseDecryptor messages;
			private IByteTransformService channel;
			private ChannelFactory<IByteTransformService> factory;

			internal ServiceLicenseSession(ulong nonce, byte[] machineKey, Guid sessionGuid, int sessionCode, string endpointUri, int intervalSeconds, LicenseDecryptor messages, IByteTransformService channel, ChannelFactory<IByteTransformService> factory)
			{
				this.nonce = nonce;
				this.sessionGuid = sessionGuid;
				this.sessionCode = sessionCode;
				EndpointUri = endpointUri;
				this.messages = messages;
				this.channel = channel;
				this.factory = factory;
				SessionId = sessionGuid.ToString();
			}

			internal static void Register(string id, ServiceLicenseSession session)
			{
				lock (Sessions)
					Sessions[id] = session;
			}

			internal static void ResetAll()
			{
				CloseAll(false);
			}

			/// <summary>
			/// Stops every session and forgets it; with release the server is told first that the
			/// session ends.
			/// </summary>
			internal static void CloseAll(bool release)
			{
				lock (Sessions)
				{
					foreach (ServiceLicenseSession session in Sessions.Values)
					{
						try
						{
							if (session.RenewTimer != null)
								session.RenewTimer.Dispose();

							if (release)
								session.channel.Transform(BuildSessionRequest(2, session.nonce, session.sessionGuid, session.sessionCode, new byte[0]));

							session.factory.Close();
						}
						catch
						{
							session.factory.Abort();
						}
					}

					Sessions.Clear();
				}
			}

			internal void OnRenew(object stateInfo)
			{
				byte[] request = BuildSessionRequest(1, nonce, sessionGuid, sessionCode, new byte[0]);
				byte[] response = null;
				try
				{
					try
					{
						response = channel.Transform(request);
					}
					catch (Exception)
					{
						// The channel has failed: connect once more the way the session was opened.
						factory.Abort();
						factory = new ChannelFactory<IByteTransformService>(Binding, new EndpointAddress(new Uri(EndpointUri)));
						if (Credential != null)
							factory.Credentials.Windows.ClientCredential = Credential;

						channel = factory.CreateChannel();
						response = channel.Transform(request);
					}
				}
				catch
				{
				}

				OnSessionReply(response, RenewTimer, messages);
			}
		}

		/// <summary>
		/// Started by a licence message that disabled the main window: ends the process.
		/// </summary>
		internal class LicenseCheckTask
		{
			internal static System.Threading.Timer RetryTimer;

			internal void Run(object stateInfo)
			{
				try
				{
					TerminateProcess(GetCurrentProcess(), 1);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Fires once after a stored machine record was loaded, and recomputes the record in the
		/// background unless the process is exiting.
		/// </summary>
		internal class LicenseTimerGuard
		{
			internal static System.Threading.Timer LicenseTimer;

			internal static void CheckLicenseTick(object stateInfo)
			{
				LicenseTimer.Dispose();
				if (!LicenseRevoked)
				{
					BackgroundWorker worker = new BackgroundWorker();
					worker.DoWork += new DoWorkEventHandler(OnBackgroundWork);
					worker.RunWorkerAsync();
				}
			}
		}
	}
}
