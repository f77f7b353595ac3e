/*
 * Lists three storage kinds, Inbuilt, ExternalAssembly and HDD, which take the default underlying
 * values 0, 1 and 2 in that order.
 */
namespace Encryption
{
	internal enum StorageKind
	{
		[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		Inbuilt,

		[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		ExternalAssembly,

		[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		HDD
	}
}
