namespace App.Resources
{
	/// <summary>
	/// The protected build keeps its strings in an encrypted table that this source does not hold,
	/// and nothing here decodes it: GetString returns the offset itself as text (4912 gives
	/// "4912"), so every lookup stays distinct and no string is revealed. The other members are
	/// the cryptography that the callers name: AES in the callers' CBC mode, MD5, and the file of
	/// an assembly.
	/// </summary>
	internal static class ResourceDecryptor
	{
		internal static string GetString(int offset)
		{
			return offset.ToString();
		}

		internal static string DecryptString(int offset)
		{
			return GetString(offset);
		}

		internal static System.Security.Cryptography.SymmetricAlgorithm CreateAlgorithm()
		{
			return System.Security.Cryptography.Rijndael.Create();
		}

		internal static byte[] ComputeHash(byte[] data)
		{
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
				return md5.ComputeHash(data);
		}

		internal static string GetLocation(System.Reflection.Assembly assembly)
		{
			return assembly.Location;
		}
	}
}
