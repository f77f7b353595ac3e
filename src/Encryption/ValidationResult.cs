/*
 * Names the five outcomes a licence check can end in, running from a valid licence through the
 * evaluation states to a rejected licence and a failed validation. The members keep default
 * numbering, so Valid is 0 and ValidationFailed is 4.
 */
namespace Encryption
{
	/// <summary>
	/// The outcome of a licence check, as LicenseUtilities.Current.Status holds it.
	/// </summary>
	internal enum ValidationResult
	{
		[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		Valid,

		[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		Evaluation,

		[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		EvaluationExpired,

		[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		LicenseRejected,

		[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		ValidationFailed
	}
}
