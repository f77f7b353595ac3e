/*
 * Provides a four-word xorshift random generator and the license checks that use shared static
 * state. Records are read from several places: the current user's registry, the owner assembly's
 * folder, lettered folders on drives and common application data. Each reader keeps the candidate
 * with the strictly newest Timestamp. The machine-derived key is compared with a licensed key
 * group by group. A license server can confirm the license either through a cipher transform or a
 * WCF net.tcp channel. On success a timer-driven monitor or session renews at the interval the
 * server returns; failures set a ValidationResult and, unless silent, show a message and may end
 * the process.
 */
namespace Licensing
{
	internal partial class ComponentLicenseProvider : System.ComponentModel.LicenseProvider
	{
		/// <summary>
		/// Every generator method steps the shared state the same way. t is built from the oldest
		/// word, the words shift down one place, and the new fourth word mixes itself shifted right
		/// by 19 with t and t &gt;&gt; 8. Here the new word is masked to 31 bits, scaled into [0,
		/// 1) and multiplied by maxValue, then truncated, so the result is in [0, maxValue) and
		/// maxValue 0 gives 0. Example: a masked value of 2^30 gives 0.5, and with maxValue 10 the
		/// result is 5.
		/// </summary>
		internal int NextBelow(int maxValue)
		{
			// A negative bound throws a plain Exception whose message puts the value between two
			// resource strings.
			if (maxValue < 0)
				throw new System.Exception(App.Resources.ResourceDecryptor.GetString(4924) + maxValue.ToString() + App.Resources.ResourceDecryptor.GetString(4928));

			uint t = randomSeedA ^ (randomSeedA << 11);
			randomSeedA = randomSeedB;
			randomSeedB = randomSeedC;
			randomSeedC = randomSeedD;
			// The assignment inside the expression stores all 32 bits of the new word as state;
			// only the returned value is masked.
			return (int)(InvTwoPow31 * (int)(int.MaxValue & (randomSeedD = randomSeedD ^ ((randomSeedD >> 19) ^ (t ^ (t >> 8))))) * maxValue);
		}

		/// <summary>
		/// Passes the bounds to NextBetween and replaces any result outside [minValue, maxValue]
		/// with maxValue. That guards the wide-range path, where floating-point rounding could land
		/// on the edge.
		/// </summary>
		internal int NextClamped(int minValue, int maxValue)
		{
			int value = NextBetween(minValue, maxValue);
			if (value < minValue || value > maxValue)
				return maxValue;

			return value;
		}

		private int NextBetween(int minValue, int maxValue)
		{
			// minValue equal to maxValue is allowed and yields minValue, because the range is 0.
			if (minValue > maxValue)
				throw new System.Exception(App.Resources.ResourceDecryptor.GetString(4932));

			uint t = randomSeedA ^ (randomSeedA << 11);
			randomSeedA = randomSeedB;
			randomSeedB = randomSeedC;
			randomSeedC = randomSeedD;
			// The int subtraction wraps when the true difference exceeds int.MaxValue. Example:
			// minValue int.MinValue and maxValue int.MaxValue give -1, which sends the call to the
			// long path below.
			int range = maxValue - minValue;
			if (range < 0)
				return (int)(minValue + (long)(InvTwoPow32 * (randomSeedD = randomSeedD ^ ((randomSeedD >> 19) ^ (t ^ (t >> 8)))) * (maxValue - (long)minValue)));

			// InvTwoPow31 is 1/2^31, so the 31-bit value becomes a fraction in [0, 1)
			// and the result falls in [minValue, maxValue).
			return minValue + (int)(InvTwoPow31 * (int)(int.MaxValue & (randomSeedD = randomSeedD ^ ((randomSeedD >> 19) ^ (t ^ (t >> 8))))) * range);
		}

		/// <summary>
		/// Uses 31 bits of the new word times 1/2^31, so the value lies in [0, 1) with 31 bits of
		/// resolution and never reaches 1.
		/// </summary>
		internal double NextDouble()
		{
			uint t = randomSeedA ^ (randomSeedA << 11);
			randomSeedA = randomSeedB;
			randomSeedB = randomSeedC;
			randomSeedC = randomSeedD;
			return InvTwoPow31 * (int)(int.MaxValue & (randomSeedD = randomSeedD ^ ((randomSeedD >> 19) ^ (t ^ (t >> 8)))));
		}

		/// <summary>
		/// Works on local copies of the four words and writes them back at the end, so the shared
		/// state advances once per four bytes. A null buffer throws at buffer.Length before any
		/// state changes.
		/// </summary>
		internal void NextBytes(byte[] buffer)
		{
			uint s0 = randomSeedA;
			uint s1 = randomSeedB;
			uint s2 = randomSeedC;
			uint s3 = randomSeedD;
			int index = 0;
			uint t;
			// The loop body only computes t, and the iterator section steps the words and writes
			// the new word's bytes lowest first. The limit of Length - 3 lets the loop run only
			// while four bytes still fit. Example: with Length 10 the limit is 7, so the loop
			// writes at 0 and 4 and stops at index 8. An empty buffer skips both the loop and the
			// tail, leaving the state unchanged.
			for (int limit = buffer.Length - 3; index < limit; s0 = s1, s1 = s2, s2 = s3, s3 = s3 ^ ((s3 >> 19) ^ (t ^ (t >> 8))), buffer[index++] = (byte)s3, buffer[index++] = (byte)(s3 >> 8), buffer[index++] = (byte)(s3 >> 16), buffer[index++] = (byte)(s3 >> 24))
				t = s0 ^ (s0 << 11);

			// One more word supplies the last one to three bytes from its low end; its unused high
			// bytes are dropped.
			if (index < buffer.Length)
			{
				t = s0 ^ (s0 << 11);
				s0 = s1;
				s1 = s2;
				s2 = s3;
				s3 = s3 ^ ((s3 >> 19) ^ (t ^ (t >> 8)));
				buffer[index++] = (byte)s3;
				if (index < buffer.Length)
				{
					buffer[index++] = (byte)(s3 >> 8);
					if (index < buffer.Length)
					{
						buffer[index++] = (byte)(s3 >> 16);
						if (index < buffer.Length)
							buffer[index] = (byte)(s3 >> 24);
					}
				}
			}

			// Copies the local words back so the next call continues from where this buffer ended.
			randomSeedA = s0;
			randomSeedB = s1;
			randomSeedC = s2;
			randomSeedD = s3;
		}

		/// <summary>
		/// Returns the full 32-bit new word. The xor here is written without the inner parentheses,
		/// but xor is associative, so the step matches the other methods.
		/// </summary>
		internal uint NextUInt()
		{
			uint t = randomSeedA ^ (randomSeedA << 11);
			randomSeedA = randomSeedB;
			randomSeedB = randomSeedC;
			randomSeedC = randomSeedD;
			return randomSeedD = randomSeedD ^ (randomSeedD >> 19) ^ (t ^ (t >> 8));
		}

		/// <summary>
		/// Masks the new word to its low 31 bits, so the result is always in [0, int.MaxValue].
		/// </summary>
		internal int NextInt()
		{
			uint t = randomSeedA ^ (randomSeedA << 11);
			randomSeedA = randomSeedB;
			randomSeedB = randomSeedC;
			randomSeedC = randomSeedD;
			return (int)(int.MaxValue & (randomSeedD = randomSeedD ^ ((randomSeedD >> 19) ^ (t ^ (t >> 8)))));
		}

		/// <summary>
		/// Hands out the 32 bits of one generator word one per call, highest bit first, and returns
		/// true when the bit is clear. bitMask marks the bit to hand out next; the value 1 means bit
		/// 0 was just used, so a new word is drawn.
		/// </summary>
		internal bool NextBit()
		{
			if (bitMask == 1U)
			{
				uint t = randomSeedA ^ (randomSeedA << 11);
				randomSeedA = randomSeedB;
				randomSeedB = randomSeedC;
				randomSeedC = randomSeedD;
				bitWord = randomSeedD = randomSeedD ^ ((randomSeedD >> 19) ^ (t ^ (t >> 8)));
				// SignBit is bit 31, and each later call shifts the mask right until it reaches
				// 1 after 31 more calls.
				bitMask = SignBit;
				// This first call after a refill tests bit 31 without shifting.
				return (bitWord & bitMask) == 0U;
			}

			// The mask shifts before the test. After bits 30 down to 0 have been handed out the
			// mask is 1 again, and the next call draws a fresh word.
			return (bitWord & (bitMask = bitMask >> 1)) == 0U;
		}

		/// <summary>
		/// Timer handler that compares the current time with LastCheckTime in file-time units of
		/// 100 ns, where 10,000,000 is one second. If the two are less than one second apart in
		/// either direction, the process is ended with exit code 1. Otherwise the current time is
		/// stored for the next tick.
		/// </summary>
		private static void CheckClockRollback(object sender, System.Timers.ElapsedEventArgs args)
		{
			if (System.Math.Abs(System.DateTime.Now.ToFileTimeUtc() - LastCheckTime.ToFileTimeUtc()) < 10000000L)
			{
				TerminateProcess(GetCurrentProcess(), 1);
			}

			LastCheckTime = System.DateTime.Now;
		}

		/// <summary>
		/// Returns false when either range would run past the end of its array, and compares byte
		/// by byte otherwise. A count of 0 returns true whenever both offsets are within their
		/// lengths.
		/// </summary>
		private static bool BytesMatchAt(byte[] first, byte[] second, int firstOffset, int secondOffset, int count)
		{
			if (firstOffset + count > first.Length || secondOffset + count > second.Length)
				return false;

			for (int i = 0; i < count; i++)
			{
				if (first[firstOffset + i] != second[secondOffset + i])
					return false;
			}

			return true;
		}

		private static void ShowLicenseError(ComponentLicenseProvider.LicenseDecryptor decryptor)
		{
			// Option52 decides whether the Option63 message is shown. When Option43 is also set,
			// the main window is disabled before the message. If IsActivated, LicenseCheckTask.Run
			// is also scheduled on RetryTimer with RetryCount as the first delay and a 30-second
			// period. Errors from EnableWindow are swallowed so the message still appears.
			if (decryptor.Option52)
			{
				string message = decryptor.Option63;
				if (decryptor.Option43)
				{
					if (IsActivated)
						ComponentLicenseProvider.LicenseCheckTask.RetryTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new ComponentLicenseProvider.LicenseCheckTask().Run), null, RetryCount, 30000);
					try
					{
						EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
					}
					catch
					{
					}
				}

				ShowMessage(message);
			}

			// Option43 ends the process with exit code 1 even when no message was shown; any
			// exception from the call is swallowed.
			if (decryptor.Option43)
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
		/// Follows the same steps as ShowLicenseError but is gated by Option53 and shows Option65.
		/// The server-validation paths call it when the license is rejected rather than when
		/// validation failed.
		/// </summary>
		private static void ShowTrialError(ComponentLicenseProvider.LicenseDecryptor decryptor)
		{
			if (decryptor.Option53)
			{
				string message = decryptor.Option65;
				if (decryptor.Option43)
				{
					if (IsActivated)
						ComponentLicenseProvider.LicenseCheckTask.RetryTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new ComponentLicenseProvider.LicenseCheckTask().Run), null, RetryCount, 30000);
					try
					{
						EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
					}
					catch
					{
					}
				}

				ShowMessage(message);
			}

			if (decryptor.Option43)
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
		/// Sends a request through SymmetricCipher built from serverConfig.Option02 and checks the
		/// reply. A reply starting with byte 1 means rejected, and an empty or null reply means
		/// failed. Any other reply is decrypted with key and iv in CBC mode and checked with
		/// messages.VerifyData. It is then parsed as an int32 signature length, the signature, and
		/// a body that must echo the nonce. On success a new LicenseMonitor replaces the current
		/// one. Every exception, including decryption errors, ends in ValidationFailed.
		/// </summary>
		internal static bool ValidateWithLicenseServer(byte[] key, byte[] iv, byte[] payload, ComponentLicenseProvider.LicenseDecryptor serverConfig, ComponentLicenseProvider.LicenseDecryptor messages, ref Encryption.ValidationResult result, bool silent)
		{
			try
			{
				byte[] nonce = new byte[8];
				using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
					rng.GetBytes(nonce);
				// The same eight random bytes are kept as a ulong for the monitor, while the byte
				// form goes into the request and is checked against the reply.
				ulong sessionNonce = System.BitConverter.ToUInt64(nonce, 0);
				// The machine key is the UTF-16 form of the third computed key, unless
				// GetKeyPrefix returns a non-empty value that differs from the resource string;
				// that value is used instead.
				byte[] machineKey = System.Text.Encoding.Unicode.GetBytes(ComputeKeyThirdCache(true, true, true, true, true, true, true));
				string keyPrefix = GetKeyPrefix();
				if (keyPrefix != null && keyPrefix.Length > 0 && keyPrefix != App.Resources.ResourceDecryptor.GetString(4936))
					machineKey = System.Text.Encoding.Unicode.GetBytes(keyPrefix);

				byte[] payloadLength = System.BitConverter.GetBytes(payload.Length);
				// The request holds 14 header bytes: a 0 tag, the 8-byte nonce, a key-length byte
				// and a 4-byte payload length in the machine's byte order. The key and the payload
				// follow. Example: a 58-byte key and a 100-byte payload give a 172-byte request.
				byte[] request = new byte[(14 + machineKey.Length) + payload.Length];
				request[0] = 0;
				System.Array.Copy(nonce, 0, request, 1, 8);
				// Convert.ToByte throws OverflowException for a key longer than 255 bytes, which
				// the outer catch turns into ValidationFailed.
				request[9] = System.Convert.ToByte(machineKey.Length);
				System.Array.Copy(payloadLength, 0, request, 10, 4);
				System.Array.Copy(machineKey, 0, request, 14, machineKey.Length);
				System.Array.Copy(payload, 0, request, 14 + machineKey.Length, payload.Length);
				var cipher = new ComponentLicenseProvider.SymmetricCipher(serverConfig.Option02);
				byte[] response = cipher.Transform(request);
				// The rejection byte is tested first, so the next check only catches a null or
				// empty reply.
				if (response != null && response.Length > 0 && response[0] == 1)
				{
					result = Encryption.ValidationResult.LicenseRejected;
					if (!silent)
						ShowTrialError(messages);
					return false;
				}

				if (response == null || response.Length == 0)
				{
					result = Encryption.ValidationResult.ValidationFailed;
					if (!silent)
						ShowLicenseError(messages);
					return false;
				}

				byte[] decrypted = new byte[0];
				System.Security.Cryptography.SymmetricAlgorithm algorithm = App.Resources.ResourceDecryptor.CreateAlgorithm();
				algorithm.Mode = System.Security.Cryptography.CipherMode.CBC;
				System.Security.Cryptography.ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv);
				System.IO.MemoryStream output = new System.IO.MemoryStream();
				System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(output, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);
				cryptoStream.Write(response, 0, response.Length);
				cryptoStream.FlushFinalBlock();
				decrypted = output.ToArray();
				output.Close();
				cryptoStream.Close();
				if (messages.VerifyData(decrypted))
				{
					System.IO.MemoryStream stream = new System.IO.MemoryStream(decrypted);
					System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
					stream.Position = 0L;
					byte[] signature = reader.ReadBytes(reader.ReadInt32());
					// The body is whatever follows the 4-byte length prefix and the signature.
					byte[] body = reader.ReadBytes((int)(stream.Length - 4L - signature.Length));
					reader.Close();
					// A body whose first byte is not 0, or an empty body, is reported as a
					// rejected license rather than a failure.
					if (body.Length > 0 && body[0] == 0)
					{
						// The body must repeat the request's nonce at offsets 1 to 8; otherwise
						// the reply is treated as failed.
						if (BytesMatchAt(nonce, body, 0, 1, 8))
						{
							byte[] guidBytes = new byte[16];
							// Body layout after the nonce: a 16-byte Guid at offset 9, an int32
							// session code at 25 and an int32 interval in seconds at 29.
							System.Array.Copy(body, 9, guidBytes, 0, 16);
							var sessionGuid = new System.Guid(guidBytes);
							int sessionCode = System.BitConverter.ToInt32(body, 25);
							int intervalSeconds = System.BitConverter.ToInt32(body, 29);
							// The previous monitor's timer is disposed first so that only one
							// monitor keeps polling.
							if (ComponentLicenseProvider.LicenseMonitor.Current != null)
								ComponentLicenseProvider.LicenseMonitor.Current.DisposeTimer();

							ComponentLicenseProvider.LicenseMonitor.Current = new ComponentLicenseProvider.LicenseMonitor(sessionNonce, machineKey, sessionGuid, sessionCode, serverConfig.Option02, intervalSeconds, messages);
							// The interval from the server is used both as the first delay and as
							// the period, converted to milliseconds.
							ComponentLicenseProvider.LicenseMonitor.Current.checkTimer = new System.Threading.Timer(new System.Threading.TimerCallback(ComponentLicenseProvider.LicenseMonitor.Current.OnCheck), null, intervalSeconds * 1000, intervalSeconds * 1000);
							return true;
						}

						result = Encryption.ValidationResult.ValidationFailed;
						if (!silent)
							ShowLicenseError(messages);
						return false;
					}

					result = Encryption.ValidationResult.LicenseRejected;
					if (!silent)
						ShowTrialError(messages);
					return false;
				}

				result = Encryption.ValidationResult.ValidationFailed;
				if (!silent)
					ShowLicenseError(messages);
				return false;
			}
			catch (System.Exception)
			{
				result = Encryption.ValidationResult.ValidationFailed;
				if (!silent)
					ShowLicenseError(messages);
				return false;
			}
		}

		/// <summary>
		/// Closes every registered session on process exit, passing true. Any exception is
		/// swallowed so the exit handler never throws.
		/// </summary>
		private static void OnProcessExit(object sender, System.EventArgs args)
		{
			try
			{
				ComponentLicenseProvider.ServiceLicenseSession.CloseAll(true);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Works like ValidateWithLicenseServer, but the request goes over a WCF net.tcp channel to
		/// the address in serverConfig.Option03. The reply is not decrypted;
		/// LicenseDecryptor.ValidateLicense checks it and it is then parsed the same way. On
		/// success a ServiceLicenseSession is registered, and its id is returned through sessionId.
		/// </summary>
		internal static bool ValidateViaTcp(byte[] key, byte[] iv, ComponentLicenseProvider.LicenseDecryptor serverConfig, ComponentLicenseProvider.LicenseDecryptor messages, ref Encryption.ValidationResult result, bool silent, bool resetSessions, out string sessionId, System.ServiceModel.SecurityMode securityMode, System.Net.NetworkCredential credential)
		{
			// sessionId stays empty on every failure path.
			sessionId = "";
			try
			{
				// The ProcessExit handler is attached only on the first call, guarded by
				// ValidationPending.
				if (!ValidationPending)
				{
					ValidationPending = true;
					System.AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
				}

				byte[] nonce = new byte[8];
				using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
					rng.GetBytes(nonce);
				ulong sessionNonce = System.BitConverter.ToUInt64(nonce, 0);
				byte[] machineKey = System.Text.Encoding.Unicode.GetBytes(ComputeKeyThirdCache(true, true, true, true, true, true, true));
				string keyPrefix = GetKeyPrefix();
				if (keyPrefix != null && keyPrefix.Length > 0 && keyPrefix != App.Resources.ResourceDecryptor.GetString(4936))
					machineKey = System.Text.Encoding.Unicode.GetBytes(keyPrefix);

				byte[] machineName = System.Text.Encoding.Unicode.GetBytes(System.Environment.MachineName);
				// The request holds 11 fixed bytes: a 0 tag, the 8-byte nonce, a key-length byte
				// and, after the key, a machine-name length byte. Each length byte throws, and the
				// call fails, if its data exceeds 255 bytes.
				byte[] request = new byte[(11 + machineKey.Length) + machineName.Length];
				request[0] = 0;
				System.Array.Copy(nonce, 0, request, 1, 8);
				request[9] = System.Convert.ToByte(machineKey.Length);
				System.Array.Copy(machineKey, 0, request, 10, machineKey.Length);
				request[10 + machineKey.Length] = System.Convert.ToByte(machineName.Length);
				System.Array.Copy(machineName, 0, request, 11 + machineKey.Length, machineName.Length);
				System.ServiceModel.EndpointAddress address = new System.ServiceModel.EndpointAddress(new System.Uri(serverConfig.Option03));
				var binding = new System.ServiceModel.NetTcpBinding(securityMode);
				binding.MaxConnections = 4500;
				var factory = new System.ServiceModel.ChannelFactory<IByteTransformService>(binding, address);
				// Windows credentials are applied only when one is given; otherwise the factory
				// keeps its defaults.
				if (credential != null)
					factory.Credentials.Windows.ClientCredential = credential;

				IByteTransformService channel = factory.CreateChannel();
				byte[] response = channel.Transform(request);
				if (response != null && response.Length > 0 && response[0] == 1)
				{
					result = Encryption.ValidationResult.LicenseRejected;
					if (!silent)
						ShowTrialError(messages);
					return false;
				}

				if (response == null || response.Length == 0)
				{
					result = Encryption.ValidationResult.ValidationFailed;
					if (!silent)
						ShowLicenseError(messages);
					return false;
				}

				byte[] signedResponse = response;
				if (ComponentLicenseProvider.LicenseDecryptor.ValidateLicense(signedResponse))
				{
					System.IO.MemoryStream stream = new System.IO.MemoryStream(signedResponse);
					System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
					stream.Position = 0L;
					byte[] signature = reader.ReadBytes(reader.ReadInt32());
					byte[] body = reader.ReadBytes((int)(stream.Length - 4L - signature.Length));
					reader.Close();
					if (body.Length > 0 && body[0] == 0)
					{
						if (BytesMatchAt(nonce, body, 0, 1, 8))
						{
							byte[] guidBytes = new byte[16];
							System.Array.Copy(body, 9, guidBytes, 0, 16);
							var sessionGuid = new System.Guid(guidBytes);
							int sessionCode = System.BitConverter.ToInt32(body, 25);
							int intervalSeconds = System.BitConverter.ToInt32(body, 29);
							// When resetSessions is set, the existing sessions are reset before
							// the new one is registered.
							if (resetSessions)
								ComponentLicenseProvider.ServiceLicenseSession.ResetAll();

							// The channel and factory are handed to the session rather than closed
							// here.
							ComponentLicenseProvider.ServiceLicenseSession session = new ComponentLicenseProvider.ServiceLicenseSession(sessionNonce, machineKey, sessionGuid, sessionCode, serverConfig.Option03, intervalSeconds, messages, channel, factory);

							session.EndpointUri = serverConfig.Option03;
							// The session keeps the endpoint, a new binding with the same security
							// mode and connection limit, and the credential.
							session.Binding = new System.ServiceModel.NetTcpBinding(securityMode);
							session.Binding.MaxConnections = 4500;
							session.Credential = credential;
							ComponentLicenseProvider.ServiceLicenseSession.Register(session.SessionId, session);
							// The renew timer uses the server's interval in seconds for both the
							// first delay and the period.
							session.RenewTimer = new System.Threading.Timer(new System.Threading.TimerCallback(session.OnRenew), null, intervalSeconds * 1000, intervalSeconds * 1000);
							sessionId = session.SessionId;
							return true;
						}

						result = Encryption.ValidationResult.ValidationFailed;
						if (!silent)
							ShowLicenseError(messages);
						return false;
					}

					result = Encryption.ValidationResult.LicenseRejected;
					if (!silent)
						ShowTrialError(messages);
					return false;
				}

				result = Encryption.ValidationResult.ValidationFailed;
				if (!silent)
					ShowLicenseError(messages);
				return false;
			}
			catch (System.Exception)
			{
				result = Encryption.ValidationResult.ValidationFailed;
				if (!silent)
					ShowLicenseError(messages);
				return false;
			}
		}

		/// <summary>
		/// Background-worker handler that forces a full reload.
		/// </summary>
		private static void OnBackgroundWork(object sender, System.ComponentModel.DoWorkEventArgs args)
		{
			InitializeLicense(true);
		}

		/// <summary>
		/// Without forceReload this runs once, because TrialMode is set on entry. It reads the
		/// registry, the assembly folder and drives, then common data, and each step keeps the
		/// newest record. Only when not forced does a stored record fill LicenseKey, LicenseeName,
		/// ProductName and ProductVersion. So a forced call always recomputes the values and saves
		/// them again.
		/// </summary>
		internal static void InitializeLicense(bool forceReload)
		{
			if (!TrialMode || forceReload)
			{
				TrialMode = true;
				string licenseKey = "";
				bool loaded = false;
				ComponentLicenseProvider.LicenseData license = null;
				try
				{
					licenseKey = BuildLicenseKey(false);
					ReadRegistryLicense(ref license, null, licenseKey);
					ReadAssemblyLicense(ref license, typeof(LicenseValidator), licenseKey);
					ReadCommonLicense(ref license, null, licenseKey);
					if (!forceReload && license != null && license.KeyData != null && license.KeyData.Length > 0)
					{
						// The stored KeyData is split on backslashes into key, licensee and
						// product, and the version is decoded from Base64 UTF-16. Fewer than three
						// parts or bad Base64 throw, the catch swallows the error, and loaded
						// stays false.
						string[] parts = license.KeyData.Split(new[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
						LicenseKey = parts[0].Trim();
						LicenseeName = parts[1].Trim();
						ProductName = parts[2].Trim();
						ProductVersion = System.Text.Encoding.Unicode.GetString(System.Convert.FromBase64String(license.EncodedVersion));
						loaded = true;
					}
				}
				catch
				{
				}

				// When GetLicenseMarker returns this fixed value, the stored record is ignored and
				// rebuilt.
				if (GetLicenseMarker() == 1718264361)
					loaded = false;

				if (!loaded)
				{
					// The values are recomputed from the machine. ProductVersion takes the first
					// non-empty value of Edition, Salt and SerialNumber, and keeps its previous
					// value if all three are empty.
					LicenseKey = ComputeKeyFirstCache(true, true, true, true, true, true, false);
					LicenseeName = ComputeKeySecondCache(true, true, true, true, true, true, false);
					ProductName = ComputeKeyThirdCache(true, true, true, true, true, true, false);
					if (Edition != null && Edition.Length > 0)
						ProductVersion = Edition;
					else if (Salt != null && Salt.Length > 0)
						ProductVersion = Salt;
					else if (SerialNumber != null && SerialNumber.Length > 0)
						ProductVersion = SerialNumber;

					if (license == null)
						license = new ComponentLicenseProvider.LicenseData();
					// The three parts are joined with a resource-string separator, the version is
					// stored as Base64 UTF-16, and the record is saved under the same key name
					// used for reading.
					license.KeyData = LicenseKey + App.Resources.ResourceDecryptor.GetString(612) + LicenseeName + App.Resources.ResourceDecryptor.GetString(612) + ProductName;
					license.EncodedVersion = System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ProductVersion));
					SaveLicense(ref license, typeof(LicenseValidator), false, licenseKey);
				}

				bool lockTaken = false;
				object lockObject = null;
				try
				{
					// The lock makes the OfflineMode check and set atomic, so at most one
					// LicenseTimerGuard timer starts. It ticks every 500 ms, and the exit hook is
					// added only for a record loaded from storage on an unforced call.
					System.Threading.Monitor.Enter(lockObject = StateLock, ref lockTaken);
					if (!forceReload)
					{
						if (loaded && !OfflineMode)
						{
							OfflineMode = true;
							ComponentLicenseProvider.LicenseTimerGuard.LicenseTimer = new System.Threading.Timer(new System.Threading.TimerCallback(ComponentLicenseProvider.LicenseTimerGuard.CheckLicenseTick), null, 500, 500);
							Encryption.LicenseUtilities.Exiting += UnhookExitEvent;
						}
					}
				}
				finally
				{
					if (lockTaken)
						System.Threading.Monitor.Exit(lockObject);
				}
			}
		}

		/// <summary>
		/// Runs at most once, guarded by LicenseRevoked, and removes itself from
		/// LicenseUtilities.Exiting.
		/// </summary>
		private static void UnhookExitEvent()
		{
			if (!LicenseRevoked)
			{
				LicenseRevoked = true;
				try
				{
					Encryption.LicenseUtilities.Exiting -= UnhookExitEvent;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The expected key must be 29 characters: six 4-character groups at offsets 0, 5, 10, 15,
		/// 20 and 25. Each group enabled by its flag adds a mismatch when it differs from Option23.
		/// The flags are Option11, Option10, Option16, Option17, Option09 and Option12, in group
		/// order. If mismatches exceed Option25, the second and then the first computed key are
		/// tried, and finally an exact key-prefix match resets the count. The result compares
		/// against allowedMismatches. Example: allowedMismatches 1 with two differing enabled
		/// groups gives 1 - 2 &lt; 0, so false.
		/// </summary>
		internal static bool MatchesLicenseKey(int allowedMismatches, ComponentLicenseProvider.LicenseDecryptor decryptor, ref bool secondMatched, ref bool thirdMatched, ref bool fourthMatched, ref bool fifthMatched, ref bool firstMatched, ref bool sixthMatched)
		{
			secondMatched = false;
			thirdMatched = false;
			fourthMatched = false;
			fifthMatched = false;
			firstMatched = false;
			sixthMatched = false;
			string expected = ComputeKeyThirdCache(decryptor.Option10, decryptor.Option16, decryptor.Option17, decryptor.Option09, decryptor.Option11, decryptor.Option12, true);
			if (expected.Length == 29)
			{
				int mismatches = 0;
				if (decryptor.Option11 && decryptor.Option23.Substring(0, 4) != expected.Substring(0, 4))
					mismatches++;

				if (decryptor.Option23.Substring(0, 4) == expected.Substring(0, 4))
				{
					// The matched outputs are set for every group whether or not its flag is
					// enabled.
					firstMatched = true;
				}

				if (decryptor.Option10 && decryptor.Option23.Substring(5, 4) != expected.Substring(5, 4))
					mismatches++;

				if (decryptor.Option23.Substring(5, 4) == expected.Substring(5, 4))
				{
					secondMatched = true;
				}

				// The third group is also accepted when IsRegisteredMac recognizes the licensed
				// group.
				if (decryptor.Option16 && decryptor.Option23.Substring(10, 4) != expected.Substring(10, 4) && !IsRegisteredMac(decryptor.Option23.Substring(10, 4)))
					mismatches++;

				if (decryptor.Option23.Substring(10, 4) == expected.Substring(10, 4))
				{
					thirdMatched = true;
				}
				else if (IsRegisteredMac(decryptor.Option23.Substring(10, 4)))
				{
					thirdMatched = true;
				}

				if (decryptor.Option17 && decryptor.Option23.Substring(15, 4) != expected.Substring(15, 4))
					mismatches++;

				if (decryptor.Option23.Substring(15, 4) == expected.Substring(15, 4))
				{
					fourthMatched = true;
				}

				// The fifth group is also accepted when IsKnownMacAddress recognizes the licensed
				// group.
				if (decryptor.Option09 && decryptor.Option23.Substring(20, 4) != expected.Substring(20, 4) && !IsKnownMacAddress(decryptor.Option23.Substring(20, 4)))
					mismatches++;

				if (decryptor.Option23.Substring(20, 4) == expected.Substring(20, 4))
				{
					fifthMatched = true;
				}
				else if (IsKnownMacAddress(decryptor.Option23.Substring(20, 4)))
				{
					fifthMatched = true;
				}

				if (decryptor.Option12 && decryptor.Option23.Substring(25, 4) != expected.Substring(25, 4))
					mismatches++;

				if (decryptor.Option23.Substring(25, 4) == expected.Substring(25, 4))
				{
					sixthMatched = true;
				}

				// This is true when mismatches exceed the Option25 tolerance; only then is the
				// next computed key tried.
				if (decryptor.Option25 - mismatches < 0)
				{
					expected = ComputeKeySecondCache(decryptor.Option10, decryptor.Option16, decryptor.Option17, decryptor.Option09, decryptor.Option11, decryptor.Option12, true);
					if (expected.Length == 29)
					{
						// The retries count again from zero and do not apply the MAC exceptions
						// used for the first key.
						mismatches = 0;
						if (decryptor.Option11 && decryptor.Option23.Substring(0, 4) != expected.Substring(0, 4))
							mismatches++;

						if (decryptor.Option10 && decryptor.Option23.Substring(5, 4) != expected.Substring(5, 4))
							mismatches++;

						if (decryptor.Option16 && decryptor.Option23.Substring(10, 4) != expected.Substring(10, 4))
							mismatches++;

						if (decryptor.Option17 && decryptor.Option23.Substring(15, 4) != expected.Substring(15, 4))
							mismatches++;

						if (decryptor.Option09 && decryptor.Option23.Substring(20, 4) != expected.Substring(20, 4))
							mismatches++;

						if (decryptor.Option12 && decryptor.Option23.Substring(25, 4) != expected.Substring(25, 4))
							mismatches++;
					}

					if (decryptor.Option25 - mismatches < 0)
					{
						expected = ComputeKeyFirstCache(decryptor.Option10, decryptor.Option16, decryptor.Option17, decryptor.Option09, decryptor.Option11, decryptor.Option12, true);
						if (expected.Length == 29)
						{
							mismatches = 0;
							if (decryptor.Option11 && decryptor.Option23.Substring(0, 4) != expected.Substring(0, 4))
								mismatches++;

							if (decryptor.Option10 && decryptor.Option23.Substring(5, 4) != expected.Substring(5, 4))
								mismatches++;

							if (decryptor.Option16 && decryptor.Option23.Substring(10, 4) != expected.Substring(10, 4))
								mismatches++;

							if (decryptor.Option17 && decryptor.Option23.Substring(15, 4) != expected.Substring(15, 4))
								mismatches++;

							if (decryptor.Option09 && decryptor.Option23.Substring(20, 4) != expected.Substring(20, 4))
								mismatches++;

							if (decryptor.Option12 && decryptor.Option23.Substring(25, 4) != expected.Substring(25, 4))
								mismatches++;
						}

						if (decryptor.Option25 - mismatches < 0)
						{
							// The whole of Option23 must equal the key prefix, and the prefix must
							// differ from the resource string, before the count resets to zero.
							expected = GetKeyPrefix();
							if (decryptor.Option23 == expected && expected != App.Resources.ResourceDecryptor.GetString(4936))
								mismatches = 0;
						}
					}
				}

				// The final test uses the caller's allowedMismatches, not Option25.
				if (allowedMismatches - mismatches < 0)
				{
					return false;
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads the contact-named record first, when asked, and then the LicenseKey2 one. On equal
		/// timestamps the record read first stays.
		/// </summary>
		internal static void ReadRegistryLicenses(ref ComponentLicenseProvider.LicenseData license, string registryPath, bool includeContact)
		{
			if (includeContact)
				ReadRegistryLicense(ref license, registryPath, ContactEmail);

			ReadRegistryLicense(ref license, registryPath, LicenseKey2);
		}

		/// <summary>
		/// Looks only under HKEY_CURRENT_USER at keyName plus a resource suffix. With no
		/// registryPath it tries the primary path and then the alternate one. Any error, including
		/// a failed Load, leaves license unchanged.
		/// </summary>
		internal static void ReadRegistryLicense(ref ComponentLicenseProvider.LicenseData license, string registryPath, string keyName)
		{
			try
			{
				string primaryPath = ComponentLicenseProvider.LicenseKeyNames.RegistryPath;
				string fallbackPath = ComponentLicenseProvider.LicenseKeyNames.AlternateRegistryPath;
				string subKeyName = keyName + App.Resources.ResourceDecryptor.GetString(612);
				Microsoft.Win32.RegistryKey root = null;
				root = Microsoft.Win32.Registry.CurrentUser;
				Microsoft.Win32.RegistryKey licenseKey = null;
				if (registryPath == null)
				{
					licenseKey = root.OpenSubKey(primaryPath + subKeyName, false);
					if (licenseKey == null)
						licenseKey = root.OpenSubKey(fallbackPath + subKeyName, false);
				}
				else
				{
					licenseKey = root.OpenSubKey(registryPath + subKeyName, false);
				}

				if (licenseKey != null)
				{
					ComponentLicenseProvider.LicenseData candidate = new ComponentLicenseProvider.LicenseData();
					candidate.Load((string)licenseKey.GetValue(App.Resources.ResourceDecryptor.GetString(1924)), KeyBytes, IvBytes);
					// The first candidate is taken outright. A later one replaces it only with a
					// strictly greater Timestamp.
					if (license == null)
						license = candidate;

					if (candidate.Timestamp > license.Timestamp)
						license = candidate;
				}
			}
			catch
			{
			}
		}

		internal static void ReadAssemblyLicense(ref ComponentLicenseProvider.LicenseData license, System.Type ownerType, string keyName)
		{
			// The file name defaults to LicenseKey2 when keyName is null or empty.
			string fileName = LicenseKey2;
			if (keyName != null && keyName.Length > 0)
				fileName = keyName;

			try
			{
				// First looks for a record in the directory of the owner type's assembly, if that
				// file exists.
				if (App.Resources.ResourceDecryptor.GetLocation(ownerType.Assembly).ToString().Length > 0 && System.IO.File.Exists(App.Resources.ResourceDecryptor.GetLocation(ownerType.Assembly).ToString()))
				{
					ComponentLicenseProvider.LicenseData candidate = new ComponentLicenseProvider.LicenseData();
					string record = ReadSecureRecord(System.IO.Path.GetDirectoryName(App.Resources.ResourceDecryptor.GetLocation(ownerType.Assembly).ToString()), fileName);
					if (record != null && record.Length > 0)
					{
						candidate.Load(record, KeyBytes, IvBytes);
						if (license == null)
							license = candidate;

						if (candidate.Timestamp > license.Timestamp)
							license = candidate;
					}
				}
			}
			catch
			{
			}

			try
			{
				// The search letter comes from the first UTF-8 byte of the name; bytes above 26
				// keep only their low 4 bits, and 64 is added. Example: 'a' (97) gives 1 and then
				// 65. An empty name throws here, and the drive search is skipped.
				int startLetter = System.Text.Encoding.UTF8.GetBytes(fileName)[0];
				startLetter &= 255;
				if (startLetter > 26)
					startLetter &= 15;

				startLetter += 64;
				// Searches the user's documents folder first. It then searches each ready drive
				// whose format and type match resource strings; errors on a single drive are
				// skipped.
				SearchDriveForLicense(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), fileName, startLetter, ref license);
				System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
				foreach (System.IO.DriveInfo drive in drives)
				{
					try
					{
						if (drive.IsReady && drive.DriveFormat == App.Resources.ResourceDecryptor.GetString(4940) && drive.DriveType.ToString().ToUpper() == App.Resources.ResourceDecryptor.GetString(4944))
							SearchDriveForLicense(drive.Name, fileName, startLetter, ref license);
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Tries folder patterns starting one letter after startLetter and wrapping from 'Z' (90)
		/// back to 'A' (65), so the 26 tries cover each letter once. Example: a start of 76 tries
		/// 'M' through 'Z', then 'A' through 'L'.
		/// </summary>
		private static void SearchDriveForLicense(string rootPath, string fileName, int startLetter, ref ComponentLicenseProvider.LicenseData license)
		{
			try
			{
				byte letter = (byte)startLetter;
				for (int i = 0; i < 26; i++)
				{
					letter++;
					if (letter > 90)
						letter = (byte)65;

					string searchRoot = rootPath;
					System.Text.Encoding ascii = System.Text.Encoding.ASCII;
					byte[] letterBytes = new byte[1];
					letterBytes[0] = letter;
					string[] directories = System.IO.Directory.GetDirectories(searchRoot, ascii.GetString(letterBytes) + App.Resources.ResourceDecryptor.GetString(1656));
					if (directories != null && directories.Length > 0)
					{
						try
						{
							ComponentLicenseProvider.LicenseData candidate = new ComponentLicenseProvider.LicenseData();
							string record = ReadSecureRecord(directories[0], fileName);
							if (record != null && record.Length > 0)
							{
								candidate.Load(record, KeyBytes, IvBytes);
								if (license == null)
									license = candidate;

								if (candidate.Timestamp > license.Timestamp)
									license = candidate;
							}

							// The search stops at the first letter with any matching folder and
							// reads only its first match, even if no record is found there or
							// reading fails.
							break;
						}
						catch
						{
							break;
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads LicenseKey2 first and the contact record second, the reverse of the registry
		/// order, which matters only when timestamps are equal.
		/// </summary>
		internal static void ReadCommonLicenses(ref ComponentLicenseProvider.LicenseData license, string folder, bool includeContact)
		{
			ReadCommonLicense(ref license, folder, LicenseKey2);
			if (includeContact)
				ReadCommonLicense(ref license, folder, ContactEmail);
		}

		internal static void ReadCommonLicense(ref ComponentLicenseProvider.LicenseData license, string folder, string fileName)
		{
			try
			{
				string folderPath = ComponentLicenseProvider.LicenseKeyNames.CommonDataPath;
				if (folder != null)
					folderPath = folder;

				// The path is plain string concatenation, so folderPath must carry its own
				// separators. The file is decoded as UTF-16 before Load.
				if (System.IO.File.Exists(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + folderPath + fileName))
				{
					ComponentLicenseProvider.LicenseData candidate = new ComponentLicenseProvider.LicenseData();
					candidate.Load(System.Text.Encoding.Unicode.GetString(ReadFileBytes(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + folderPath + fileName)), KeyBytes, IvBytes);
					if (license == null)
						license = candidate;

					if (candidate.Timestamp > license.Timestamp)
						license = candidate;
				}
			}
			catch
			{
			}
		}
	}
}
