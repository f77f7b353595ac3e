/*
 * Enforces usage-limited evaluation and checks RSA signatures for the licence provider. A trial
 * reminder callback runs under the provider's shared lock. It counts usage and saves it, and once
 * the configured limit is reached it ends the evaluation, removes the stored licence, may show a
 * message and may end the process. LicenseBuffer holds RSA key parts as LicenseBlob big numbers,
 * loaded from XML, from RSAParameters or set directly. It verifies a signature by raising it to
 * the public exponent and checking the byte layout of the result. LicenseBlob stores a number as
 * an array of 32-bit words with a separate count of the words in use.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using App.Resources;

namespace Licensing
{
	internal partial class ComponentLicenseProvider : LicenseProvider
	{
		private partial class TrialReminder
		{
			/// <summary>
			/// Increments the usage count and, once it reaches Option36, ends the evaluation. The
			/// whole body holds ComponentLicenseProvider.SyncLock, so concurrent ticks neither lose
			/// an increment nor run the expiry twice. The object parameter is not read. Example:
			/// with Option36 = 60 and ValueB = 58, the first call stores 59 and returns; the second
			/// stores 60 and runs the expiry branch.
			/// </summary>
			internal void CheckTrial(object stateInfo)
			{
				int remaining = 0;
				string message = null;
				bool lockTaken = false;
				object lockObject = null;
				try
				{
					// The ref lockTaken form lets the finally block release the lock only if it
					// was actually acquired.
					Monitor.Enter(lockObject = ComponentLicenseProvider.SyncLock, ref lockTaken);
					state.ValueB++;
					// The count is published and saved on every call, before the limit test, so
					// the stored value is current even on the call that ends the evaluation.
					Encryption.LicenseUtilities.Current.Usage = state.ValueB;
					ComponentLicenseProvider.SaveLicense(ref state, ownerType, true, null);
					if (state.ValueB >= options.Option36)
					{
						// counted makes each reminder add to counters.Expired at most once,
						// although later calls keep landing here while the count stays at or above
						// the limit.
						if (!counted)
						{
							counters.Expired++;
							counted = true;
						}
						// With Option40 every enabled counter must have expired (Enabled <=
						// Expired); without it, one expiry is enough. Example: with Enabled = 2
						// and Expired = 1, the evaluation continues only when Option40 is set.
						if ((options.Option40 && counters.Enabled <= counters.Expired) || (!options.Option40 && counters.Expired > 0))
						{
							// Option14 only changes which status is reported: LicenseRejected
							// instead of EvaluationExpired.
							if (options != null && options.Option14)
							{
								Encryption.LicenseUtilities.Current.Status = Encryption.ValidationResult.LicenseRejected;
							}
							else
							{
								Encryption.LicenseUtilities.Current.Status = Encryption.ValidationResult.EvaluationExpired;
							}
							// Only file and external-assembly storage have their licence removed
							// here; other storage kinds keep theirs.
							if (Encryption.LicenseUtilities.Current.Storage == Encryption.StorageKind.HDD)
							{
								Encryption.LicenseUtilities.Current.RemoveLicense(Encryption.LicenseUtilities.Current.Location);
							}
							if (Encryption.LicenseUtilities.Current.Storage == Encryption.StorageKind.ExternalAssembly)
							{
								Encryption.LicenseUtilities.Current.RemoveLicense(Encryption.LicenseUtilities.Current.Location);
							}
							// Stops further ticks once the evaluation has ended.
							ReminderTimer.Dispose();
							if (options.Option50)
							{
								// Remaining uses are clamped at zero, so a count past the limit,
								// such as 61 of 60, is shown as 0 rather than -1.
								remaining = checked(options.Option36 - state.ValueB);
								if (remaining < 0)
								{
									remaining = 0;
								}
								// Fills the Key24, Key25 and Key26 placeholders of the Option61
								// template with the used, limit and remaining counts.
								message = options.Option61;
								message = message.Replace(LicenseKeyNames.Key24, state.ValueB.ToString());
								message = message.Replace(LicenseKeyNames.Key25, options.Option36.ToString());
								message = message.Replace(LicenseKeyNames.Key26, remaining.ToString());
								if (options.Option43)
								{
									if (ComponentLicenseProvider.IsActivated)
									{
										// When activated, schedules LicenseCheckTask.Run after
										// RetryCount milliseconds and every 30 seconds after that;
										// the timer is kept in the static RetryTimer.
										LicenseCheckTask.RetryTimer = new Timer(new LicenseCheckTask().Run, null, ComponentLicenseProvider.RetryCount, 30000);
									}
									try
									{
										// Disables input to the main window before the message is
										// shown; any failure of this call is ignored.
										ComponentLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
									}
									catch
									{
									}
								}
								ComponentLicenseProvider.ShowMessage(message);
							}
							// With Option43 the process ends with exit code 1 after any message
							// has been shown; if that call fails, the failure is ignored and the
							// method returns normally.
							if (options.Option43)
							{
								try
								{
									ComponentLicenseProvider.TerminateProcess(ComponentLicenseProvider.GetCurrentProcess(), 1);
								}
								catch
								{
								}
							}
						}
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(lockObject);
					}
				}
			}
		}

		/// <summary>
		/// The attribute makes LicenseManager send validation of this type to
		/// ComponentLicenseProvider; Validate throws LicenseException when no licence is granted.
		/// </summary>
		[LicenseProvider(typeof(ComponentLicenseProvider))]
		private class LicenseValidator
		{
			private void ValidateLicense()
			{
				LicenseManager.Validate(typeof(LicenseValidator));
			}
		}

		/// <summary>
		/// Licence object returned by the provider. It only exposes the key string it was created
		/// with, and Dispose has nothing to release.
		/// </summary>
		private class ProviderLicense : License
		{
			private object licensedObject;

			private string licenseKeyValue;

			public ProviderLicense(object instance, string key)
			{
				licensedObject = instance;
				licenseKeyValue = key;
			}

			public override string LicenseKey
			{
				get
				{
					return licenseKeyValue;
				}
			}

			public override void Dispose()
			{
			}
		}

		/// <summary>
		/// RSA implementation over LicenseBlob numbers. keySizeBytes fixes the length of every raw
		/// input and output block, so it must match the modulus size: 1024 bits gives 128-byte
		/// blocks.
		/// </summary>
		internal class LicenseBuffer : RSA
		{
			private const int VersionOne = 1;

			private const int VersionTwo = 2;

			/// <summary>
			/// The 18 bytes expected just before the 16-byte hash in a verified block;
			/// VerifySignatureRaw compares against it after adjusting position 13.
			/// </summary>
			internal static byte[] Md5DigestInfoPrefix = new byte[18]
			{
				48, 32, 48, 12, 6, 8, 42, 134, 72, 134,
				247, 13, 2, 0, 5, 0, 4, 16
			};

			/// <summary>
			/// Block length in bytes: 256 by default, or keySizeBits / 8, so 1024 gives 128.
			/// </summary>
			internal int keySizeBytes;

			internal LicenseBlob Modulus;

			internal LicenseBlob Exponent;

			internal LicenseBlob PrimeP;

			internal LicenseBlob PrimeQ;

			internal LicenseBlob ExponentP;

			internal LicenseBlob ExponentQ;

			internal LicenseBlob Coefficient;

			/// <summary>
			/// Null when only a public key is loaded, in which case DecryptRaw throws.
			/// </summary>
			internal LicenseBlob PrivateExponent;

			public LicenseBuffer()
			{
				keySizeBytes = 256;
			}

			public LicenseBuffer(int keySizeBits)
			{
				keySizeBytes = keySizeBits / 8;
			}

			/// <summary>
			/// Clears all eight parts first, so any part absent from the XML stays null instead of
			/// keeping an old value. Element names are matched case-insensitively and values are
			/// base64. A text or CDATA node that no element read consumes raises ArgumentException.
			/// </summary>
			public override void FromXmlString(string xmlString)
			{
				StringReader reader = new StringReader(xmlString);
				XmlTextReader xmlTextReader = new XmlTextReader(reader);
				// With no resolver, no external resource is fetched while reading.
				xmlTextReader.XmlResolver = null;
				LicenseBlob emptyValue = (PrivateExponent = null);
				Modulus = (Exponent = (PrimeP = (PrimeQ = (ExponentP = (ExponentQ = (Coefficient = emptyValue))))));
				while (true)
				{
					switch (xmlTextReader.MoveToContent())
					{
					// MoveToContent returns None at the end of the input, which ends the parse.
					case XmlNodeType.None:
						return;
					case XmlNodeType.Element:
					{
						string name = xmlTextReader.Name;
						// The chain stops at the first name that matches, and that call consumes
						// the element's text.
						if (!TryReadBigNumber(xmlTextReader, name, ResourceDecryptor.GetString(5644), ref Modulus) && !TryReadBigNumber(xmlTextReader, name, ResourceDecryptor.GetString(5648), ref Exponent) && !TryReadBigNumber(xmlTextReader, name, ResourceDecryptor.GetString(2336), ref PrimeP) && !TryReadBigNumber(xmlTextReader, name, ResourceDecryptor.GetString(2132), ref PrimeQ) && !TryReadBigNumber(xmlTextReader, name, ResourceDecryptor.GetString(5652), ref ExponentP) && !TryReadBigNumber(xmlTextReader, name, ResourceDecryptor.GetString(5656), ref ExponentQ) && !TryReadBigNumber(xmlTextReader, name, ResourceDecryptor.GetString(5660), ref Coefficient) && !TryReadBigNumber(xmlTextReader, name, ResourceDecryptor.GetString(1972), ref PrivateExponent))
						{
							// Elements with unknown names have their text consumed so the loop
							// advances. For an element with children, such as the root, this reads
							// only up to the first child.
							xmlTextReader.ReadString();
						}
						break;
					}
					case XmlNodeType.EndElement:
						xmlTextReader.ReadEndElement();
						break;
					default:
						throw new ArgumentException();
					}
				}
			}

			public override void ImportParameters(RSAParameters parameters)
			{
				Modulus = new LicenseBlob(parameters.Modulus);
				Exponent = new LicenseBlob(parameters.Exponent);
				// Only Modulus and Exponent are always set. Each private part becomes null when
				// its RSAParameters field is null, which is how a public-only key is imported.
				PrimeP = ((!object.ReferenceEquals(parameters.P, null)) ? new LicenseBlob(parameters.P) : null);
				PrimeQ = ((!object.ReferenceEquals(parameters.Q, null)) ? new LicenseBlob(parameters.Q) : null);
				ExponentP = ((!object.ReferenceEquals(parameters.DP, null)) ? new LicenseBlob(parameters.DP) : null);
				ExponentQ = ((!object.ReferenceEquals(parameters.DQ, null)) ? new LicenseBlob(parameters.DQ) : null);
				Coefficient = ((!object.ReferenceEquals(parameters.InverseQ, null)) ? new LicenseBlob(parameters.InverseQ) : null);
				PrivateExponent = ((!object.ReferenceEquals(parameters.D, null)) ? new LicenseBlob(parameters.D) : null);
			}

			/// <summary>
			/// With includePrivateParameters, every private part must have been loaded, because
			/// each one is converted without a null check.
			/// </summary>
			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				RSAParameters result = default(RSAParameters);
				result.Modulus = Modulus.ToByteArray();
				result.Exponent = Exponent.ToByteArray();
				if (includePrivateParameters)
				{
					result.P = PrimeP.ToByteArray();
					result.Q = PrimeQ.ToByteArray();
					result.DP = ExponentP.ToByteArray();
					result.DQ = ExponentQ.ToByteArray();
					result.InverseQ = Coefficient.ToByteArray();
					result.D = PrivateExponent.ToByteArray();
				}
				return result;
			}

			/// <summary>
			/// Raises data to Exponent modulo Modulus. The input must be exactly keySizeBytes long
			/// and numerically below the modulus, otherwise ArgumentException is thrown.
			/// </summary>
			public byte[] EncryptRaw(byte[] data)
			{
				if (data.Length != keySizeBytes)
				{
					throw new ArgumentException(ResourceDecryptor.GetString(5664));
				}
				if (object.ReferenceEquals(Modulus, null))
				{
					throw new ArgumentException(ResourceDecryptor.GetString(5668));
				}
				LicenseBlob value = new LicenseBlob(data);
				if (value >= Modulus)
				{
					throw new ArgumentException(ResourceDecryptor.GetString(5672));
				}
				value = value.ModPow(Exponent, Modulus);
				// The power can have fewer significant bytes, for example 126 with a 128-byte key,
				// so padding restores a fixed-length block for the byte-position checks in
				// VerifySignatureRaw.
				return PadToLength(value.ToByteArray(), keySizeBytes);
			}

			/// <summary>
			/// Same steps as EncryptRaw, but using PrivateExponent, which must be present.
			/// </summary>
			public byte[] DecryptRaw(byte[] data)
			{
				if (data.Length != keySizeBytes)
				{
					throw new ArgumentException(ResourceDecryptor.GetString(5664));
				}
				if (object.ReferenceEquals(PrivateExponent, null))
				{
					throw new ArgumentException(ResourceDecryptor.GetString(5676));
				}
				LicenseBlob value = new LicenseBlob(data);
				if (value >= Modulus)
				{
					throw new ArgumentException(ResourceDecryptor.GetString(5672));
				}
				value = value.ModPow(PrivateExponent, Modulus);
				return PadToLength(value.ToByteArray(), keySizeBytes);
			}

			/// <summary>
			/// Accepts only when signature^Exponent mod Modulus has this layout: 0x00 0x01, then
			/// 0xFF filler, then 0x00, the 18 prefix bytes and the 16 hash bytes. Any mismatch or
			/// wrong length returns false, but EncryptRaw can still throw if the signature is not
			/// below the modulus or no modulus is loaded. Example for 128 bytes: 2 header bytes, 91
			/// filler bytes, the 0x00, then 34 bytes.
			/// </summary>
			public bool VerifySignatureRaw(byte[] hash, byte[] signature)
			{
				int signatureLength = signature.Length;
				if (signatureLength != keySizeBytes)
				{
					return false;
				}
				byte[] decoded = EncryptRaw(signature);
				if (decoded[0] != 0 || decoded[1] != 1)
				{
					return false;
				}
				int length = decoded.Length;
				int index = 2;
				// Scans the filler; stopping at length - 1 leaves room for at least one byte after
				// the separator.
				while (index < length - 1)
				{
					byte current = decoded[index];
					if (current == 0)
					{
						index++;
						// Exactly 18 + 16 = 34 bytes must follow the separator, which fixes the
						// filler length for a given key size.
						int remaining = checked(length - index);
						if (remaining != checked(Md5DigestInfoPrefix.Length + 16))
						{
							return false;
						}
						// Position 13 after the separator must hold 5. It is then set to 0 before
						// the 18-byte prefix comparison.
						if (decoded[checked(index + 13)] != 5)
						{
							return false;
						}
						decoded[checked(index + 13)] = 0;
						if (!MatchBytes(decoded, index, Md5DigestInfoPrefix, 0, 18))
						{
							return false;
						}
						// The hash must fill the last 16 bytes. A hash array shorter than 16 makes
						// MatchBytes throw, and bytes beyond 16 are not compared.
						if (!MatchBytes(decoded, checked(index + 18), hash, 0, 16))
						{
							return false;
						}
						return true;
					}
					// Any byte other than 0xFF before the separator ends the scan with false.
					if (current != byte.MaxValue)
					{
						break;
					}
					index++;
				}
				return false;
			}

			/// <summary>
			/// Hashes data with ResourceDecryptor.ComputeHash, then checks the digest against the
			/// signature; only its first 16 bytes are compared.
			/// </summary>
			public bool VerifyData(byte[] data, byte[] signature)
			{
				byte[] hash = ResourceDecryptor.ComputeHash(data);
				return VerifySignatureRaw(hash, signature);
			}

			public override byte[] EncryptValue(byte[] rgb)
			{
				return EncryptRaw(rgb);
			}

			public override byte[] DecryptValue(byte[] rgb)
			{
				return DecryptRaw(rgb);
			}

			public override string KeyExchangeAlgorithm
			{
				get
				{
					return ResourceDecryptor.GetString(5680);
				}
			}

			public override string SignatureAlgorithm
			{
				get
				{
					return ResourceDecryptor.GetString(5684);
				}
			}

			/// <summary>
			/// Fixed at construction; the setter always throws.
			/// </summary>
			public override int KeySize
			{
				get
				{
					return checked(keySizeBytes * 8);
				}
				set
				{
					throw new ArgumentException();
				}
			}

			/// <summary>
			/// Only drops the references to the key parts; the base Dispose is not called.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				LicenseBlob emptyValue = (PrivateExponent = null);
				Modulus = (Exponent = (PrimeP = (PrimeQ = (ExponentP = (ExponentQ = (Coefficient = emptyValue))))));
			}

			/// <summary>
			/// Compares count bytes from the two offsets. An index past either array throws instead
			/// of returning false.
			/// </summary>
			private bool MatchBytes(byte[] source, int sourceOffset, byte[] expected, int expectedOffset, int count)
			{
				for (int i = 0; i < count; i++)
				{
					if (source[checked(i + sourceOffset)] != expected[checked(i + expectedOffset)])
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Returns data itself when it is already at least targetLength long. Otherwise it
			/// copies data into the right end of a new array. Example: 126 bytes padded to 128
			/// gives two leading zeros.
			/// </summary>
			internal byte[] PadToLength(byte[] data, int targetLength)
			{
				int length = data.Length;
				if (length >= targetLength)
				{
					return data;
				}
				byte[] result = new byte[targetLength];
				int padding = checked(targetLength - length);
				for (int i = 0; i <= checked(padding - 1); i++)
				{
					result[i] = 0;
				}
				Array.Copy(data, 0, result, padding, length);
				return result;
			}

			/// <summary>
			/// Returns false without reading when the element name differs, ignoring case. On a
			/// match it reads the element's text, base64-decodes it and stores the number in
			/// target; invalid base64 throws FormatException out of FromXmlString.
			/// </summary>
			private bool TryReadBigNumber(XmlReader reader, string elementName, string expectedName, ref LicenseBlob target)
			{
				if (string.Compare(elementName, expectedName, ignoreCase: true) != 0)
				{
					return false;
				}
				string text = reader.ReadString();
				byte[] bytes = Convert.FromBase64String(text);
				LicenseBlob value = new LicenseBlob(bytes);
				target = value;
				return true;
			}
		}

		internal partial class LicenseBlob
		{
			/// <summary>
			/// Digits stored as 32-bit words. wordCount is the number of words in use and may be
			/// smaller than words.Length.
			/// </summary>
			private uint[] words;

			private uint wordCount = 1u;

			/// <summary>
			/// The source argument is not read. Allocates length zeroed words and counts them all
			/// as in use.
			/// </summary>
			public LicenseBlob(ComponentLicenseProvider source, uint length)
			{
				words = new uint[length];
				wordCount = length;
			}

			/// <summary>
			/// Clones the word array, so changes to the new number do not affect other.
			/// </summary>
			public LicenseBlob(LicenseBlob other)
			{
				words = (uint[])other.words.Clone();
				wordCount = other.wordCount;
			}

			/// <summary>
			/// Copies other into a new array of length words, which must be at least
			/// other.wordCount or indexing throws. Extra words stay zero and are not counted.
			/// Example: other with 3 words and length 8 gives an 8-slot array with wordCount 3.
			/// </summary>
			public LicenseBlob(LicenseBlob other, uint length)
			{
				words = new uint[length];
				uint i = 0u;
				while (i < other.wordCount)
				{
					words[checked((int)i)] = other.words[checked((int)i)];
					i = checked(i + 1u);
				}
				wordCount = other.wordCount;
			}
		}
	}
}
