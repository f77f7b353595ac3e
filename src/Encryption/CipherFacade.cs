namespace Encryption
{
	using Licensing;
	internal class CipherFacade
	{
		/// <summary>
		/// Builds a new cipher on every call, so no key state carries over between calls.
		/// </summary>
		public static byte[] ApplyCipher(string key, byte[] data)
		{
			Licensing.ComponentLicenseProvider.SymmetricCipher cipher = new Licensing.ComponentLicenseProvider.SymmetricCipher(key);
			return cipher.Transform(data);
		}
	}
}
