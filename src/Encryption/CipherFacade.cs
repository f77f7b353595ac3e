/*
 * Runs data through a new SymmetricCipher built from the address string and returns what its
 * Transform gives back.
 */
namespace Encryption
{
	using Licensing;
	internal class CipherFacade
	{
		public static byte[] ApplyCipher(string address, byte[] data)
		{
			return new ComponentLicenseProvider.SymmetricCipher(address).Transform(data);
		}
	}
}
