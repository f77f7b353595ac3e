/// <summary>
/// Declares a WCF service contract with a single operation, which takes a byte array and returns a
/// byte array that the implementing service produces from it.
/// </summary>
[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
[global::System.ServiceModel.ServiceContractAttribute]
public interface IByteTransformService
{

	[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
	[global::System.ServiceModel.OperationContractAttribute]
	byte[] Transform(byte[] data);
}
