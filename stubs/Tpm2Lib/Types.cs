// STAND-IN for the Microsoft.TSS library's types (namespace Tpm2Lib), which no registry here serves: only the types
// and members SoftCardEmulator uses, with the TPM 2.0 constants they stand for. Tpm2.cs beside it is the TPM.
namespace Tpm2Lib;

public sealed class TbsDevice;

public sealed class TpmException(string message) : Exception(message);

public sealed class TpmHandle(uint handle)
{
    public uint handle = handle;
    public byte[]? Auth { get; set; }
    public static TpmHandle RhOwner => new(0x4000_0001);
}

public sealed class AuthSession(TpmHandle handle)
{
    public TpmHandle Handle { get; } = handle;
}

public interface ICapabilitiesUnion;

public sealed class HandleArray(TpmHandle[] handle) : ICapabilitiesUnion
{
    public TpmHandle[] handle = handle;
}

public sealed record NvPublic(TpmHandle nvIndex, TpmAlgId nameAlg, NvAttr attributes, byte[] authPolicy, ushort dataSize);

public sealed record TpmPublic(TpmAlgId nameAlg, ObjectAttr objectAttributes, byte[] authPolicy, RsaParms parameters, Tpm2bPublicKeyRsa unique)
{
    public byte[] GetName() => Tpm2.NameOf(nameAlg, TpmAlgId.Rsa, nameAlg, (uint)objectAttributes, authPolicy,
        parameters.symmetric.algorithm, parameters.symmetric.keyBits, parameters.symmetric.mode, TpmAlgId.Null,
        parameters.keyBits, parameters.exponent, unique.buffer);
}

public sealed record RsaParms(SymDefObject symmetric, NullAsymScheme scheme, ushort keyBits, uint exponent);
public sealed record SymDefObject(TpmAlgId algorithm, ushort keyBits, TpmAlgId mode);
public sealed class NullAsymScheme;
public sealed record Tpm2bPublicKeyRsa(byte[] buffer);
public sealed record SensitiveCreate(byte[] userAuth, byte[] data);
public sealed class PcrSelection;

public enum TpmAlgId : ushort { Rsa = 0x0001, Sha256 = 0x000B, Null = 0x0010 }
public enum TpmCc : uint { PolicySecret = 0x0151, PolicyAuthorizeNV = 0x0192 }
public enum TpmRc : uint { Handle = 0x008B, AuthFail = 0x008E, PolicyFail = 0x0099, NvRange = 0x0146, NvUninitialized = 0x014A, NvDefined = 0x014C }
public enum TpmSe : byte { Policy = 0x01, Trial = 0x03 }
public enum Cap : uint { Handles = 0x01 }

[Flags]
public enum NvAttr : uint { Ownerwrite = 0x2, Authread = 0x4_0000, NoDa = 0x200_0000, Written = 0x2000_0000 }

[Flags]
public enum ObjectAttr : uint { FixedTPM = 0x2, FixedParent = 0x10, SensitiveDataOrigin = 0x20, UserWithAuth = 0x40, Decrypt = 0x2_0000, Sign = 0x4_0000 }
