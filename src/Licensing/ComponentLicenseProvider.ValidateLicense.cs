/*
 * Checks a signed licence blob against an RSA key that is built once from an embedded, encrypted
 * resource and cached in CachedTable. The resource is decrypted and then read as consecutive
 * blocks: modulus and exponent first, then the private parts when more data follows. The blob is
 * split into signature and content, and both go to ComponentLicenseProvider.VerifySignature with
 * the cached key.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using App.Resources;

namespace Licensing
{
	internal partial class ComponentLicenseProvider : LicenseProvider
	{
		internal partial class LicenseDecryptor
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			internal static bool ValidateLicense(byte[] e)
			{
				try
				{
					try
					{
						// The key is loaded only on the first call. CachedTable is assigned before
						// its parts are read, so a failure partway through leaves it set and the
						// load is not retried.
						if (CachedTable == null)
						{
							BinaryReader resourceReader = new BinaryReader(typeof(ComponentLicenseProvider).Assembly.GetManifestResourceStream(ResourceDecryptor.DecryptString(5344)));
							resourceReader.BaseStream.Position = 0L;
							byte[] resource = resourceReader.ReadBytes((int)resourceReader.BaseStream.Length);
							byte[] array = new byte[32];
							byte[] rgbIV = new byte[16];
							SymmetricAlgorithm symmetricAlgorithm = ResourceDecryptor.CreateAlgorithm();
							// The resource is decrypted in CBC mode with the 32-byte key and
							// 16-byte IV arrays created just above.
							symmetricAlgorithm.Mode = CipherMode.CBC;
							ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(array, rgbIV);
							MemoryStream memoryStream = new MemoryStream();
							CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
							cryptoStream.Write(resource, 0, resource.Length);
							// FlushFinalBlock processes the last block before the plain text is
							// taken from memoryStream.
							cryptoStream.FlushFinalBlock();
							byte[] array2 = memoryStream.ToArray();
							memoryStream.Close();
							cryptoStream.Close();
							resourceReader.Close();
							// A 1024-bit key, so signatures are checked as 128-byte blocks.
							CachedTable = new LicenseBuffer(1024);
							int offset = 0;
							CachedTable.Modulus = new LicenseBlob(ReadBlock(ref offset, array2));
							CachedTable.Exponent = new LicenseBlob(ReadBlock(ref offset, array2));
							// Private parts are read only when more than one byte remains after
							// the public ones.
							if (offset < array2.Length - 1)
							{
								CachedTable.PrimeP = new LicenseBlob(ReadBlock(ref offset, array2));
								CachedTable.PrimeQ = new LicenseBlob(ReadBlock(ref offset, array2));
								CachedTable.ExponentP = new LicenseBlob(ReadBlock(ref offset, array2));
								CachedTable.ExponentQ = new LicenseBlob(ReadBlock(ref offset, array2));
								CachedTable.Coefficient = new LicenseBlob(ReadBlock(ref offset, array2));
								CachedTable.PrivateExponent = new LicenseBlob(ReadBlock(ref offset, array2));
							}
						}
					}
					catch
					{
					}
					if (e == null)
					{
						return false;
					}
					MemoryStream input2 = new MemoryStream(e);
					BinaryReader binaryReader2 = new BinaryReader(input2);
					input2.Position = 0L;
					// Blob layout: a 4-byte length N, then N signature bytes, then the content.
					// Example: 4 + 128 + 200 bytes with N = 128 gives a 128-byte signature and 200
					// content bytes.
					byte[] array3 = binaryReader2.ReadBytes(binaryReader2.ReadInt32());
					byte[] content = binaryReader2.ReadBytes((int)(input2.Length - 4 - array3.Length));
					binaryReader2.Close();
					if (ComponentLicenseProvider.VerifySignature(CachedTable, content, array3))
					{
						return true;
					}
					return false;
				}
				catch
				{
					return false;
				}
			}
		}
	}
}
