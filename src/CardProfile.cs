using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Tpm2Lib;

namespace SoftCardEmulator.Card;

// One card: its TPM key, the NV index that gates it, and its certificate, kept in its own profile folder.
//
// The key's authPolicy is PolicyAuthorizeNV over the index, and the index holds the PolicySecret digest of an
// "epoch" primary whose template is derived from the FIDO secret. Only that secret re-creates the epoch with the
// same Name, so only it satisfies the policy stored in NV.
public sealed class CardProfile : IDisposable
{
    const string UpnOid = "1.3.6.1.4.1.311.20.2.3";

    readonly Tpm2 _tpm;
    readonly string _storeRoot;
    readonly Action<string> _log;
    TpmHandle? _key;
    TpmPublic? _keyPublic;

    internal CardProfile(Tpm2 tpm, string storeRoot, string profileDir, Action<string> log)
    {
        _tpm = tpm;
        _storeRoot = storeRoot;
        _log = log;
        ProfileDir = profileDir;
        Directory.CreateDirectory(profileDir);
    }

    public string ProfileDir { get; internal set; }
    public Guid ContainerGuid { get; } = Guid.NewGuid();
    public uint NvIndexHandle { get; private set; }
    public string CertUpn { get; private set; } = "";
    public DateTime CertNotAfter { get; private set; }
    internal bool Committed { get; set; }

    public void Provision(byte[] fidoSecret, Action<string> log)
    {
        var epochAuth = SHA256.HashData(fidoSecret);
        var epoch = CreateEpoch(epochAuth, out var epochName);
        try
        {
            NvIndexHandle = NvPolicyIndex.Define(_tpm, log);
            File.WriteAllText(Path.Combine(ProfileDir, "nv-index"), $"0x{NvIndexHandle:X8}");
            NvPolicyIndex.Write(_tpm, NvIndexHandle, PolicyDigest.SecretChecked(_tpm, epoch, epochName, epochAuth));

            // unique = the container GUID: the same card always re-derives the same key.
            var template = new TpmPublic(PolicyDigest.Hash,
                ObjectAttr.Sign | ObjectAttr.Decrypt | ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.SensitiveDataOrigin,
                PolicyDigest.AuthorizeNvChecked(_tpm, new TpmHandle(NvIndexHandle)), RsaParameters(),
                new Tpm2bPublicKeyRsa(ContainerGuid.ToByteArray()));
            _key = _tpm.CreatePrimary(TpmHandle.RhOwner, new SensitiveCreate([], []), template, [], [],
                out _keyPublic, out _, out _, out _);
        }
        finally { _tpm.FlushContext(epoch); }
    }

    public RSA CreatePublicRsa() =>
        RSA.Create(new RSAParameters { Modulus = _keyPublic!.unique.buffer, Exponent = [0x01, 0x00, 0x01] });

    // PKCS#1 v1.5 signature of `block` (a DigestInfo): the TPM does the raw private operation once the policy session
    // has passed PolicySecret over the epoch re-created from `authValue` and then PolicyAuthorizeNV.
    public byte[] Sign(byte[] block, byte[] authValue)
    {
        var padded = new byte[_keyPublic!.unique.buffer.Length];
        padded[1] = 0x01;
        padded.AsSpan(2, padded.Length - block.Length - 3).Fill(0xFF);
        block.CopyTo(padded, padded.Length - block.Length);

        var epochAuth = SHA256.HashData(authValue);
        var epoch = CreateEpoch(epochAuth, out _);
        AuthSession? session = null;
        try
        {
            epoch.Auth = epochAuth;
            session = _tpm.StartAuthSessionEx(TpmSe.Policy, PolicyDigest.Hash);
            _tpm.PolicySecret(epoch, session.Handle, [], [], [], 0, out _);
            var nv = new TpmHandle(NvIndexHandle);
            _tpm.PolicyAuthorizeNV(nv, nv, session.Handle);
            return _tpm[session].RsaDecrypt(_key!, padded, new NullAsymScheme(), []);
        }
        finally
        {
            if (session != null) try { _tpm.FlushContext(session.Handle); } catch { }
            _tpm.FlushContext(epoch);
        }
    }

    public void RecordCredential(byte[] credId) => File.WriteAllBytes(Path.Combine(ProfileDir, "cred-id.bin"), credId);

    public void AttachCert(byte[] certDer)
    {
        File.WriteAllBytes(Path.Combine(ProfileDir, "card-cert.der"), certDer);
        using var cert = X509CertificateLoader.LoadCertificate(certDer);
        CertNotAfter = cert.NotAfter.ToUniversalTime();
        CertUpn = ReadUpn(cert);
    }

    // A profile that never got committed gives its index back and leaves no folder behind.
    public void Dispose()
    {
        if (_key != null) { try { _tpm.FlushContext(_key); } catch { } _key = null; }
        if (Committed) return;
        if (NvIndexHandle != 0 && !NvPolicyIndex.Undefine(_tpm, NvIndexHandle, _log))
            NvOrphanLog.Record(_storeRoot, NvIndexHandle, _log);
        NvIndexHandle = 0;
        if (Directory.Exists(ProfileDir)) Directory.Delete(ProfileDir, recursive: true);
    }

    // The epoch's template carries sha256(epochAuth) as its unique, so its Name depends on the FIDO secret.
    TpmHandle CreateEpoch(byte[] epochAuth, out byte[] epochName)
    {
        var template = new TpmPublic(PolicyDigest.Hash,
            ObjectAttr.Decrypt | ObjectAttr.UserWithAuth | ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.SensitiveDataOrigin,
            [], RsaParameters(), new Tpm2bPublicKeyRsa(SHA256.HashData(epochAuth)));
        var handle = _tpm.CreatePrimary(TpmHandle.RhOwner, new SensitiveCreate(epochAuth, []), template, [], [],
            out var epochPublic, out _, out _, out _);
        epochName = epochPublic.GetName();
        return handle;
    }

    // RSA-2048, default exponent, no symmetric part, null scheme (the card pads its own blocks).
    static RsaParms RsaParameters() => new(new SymDefObject(TpmAlgId.Null, 0, TpmAlgId.Null), new NullAsymScheme(), 2048, 0);

    // The UPN otherName of the subjectAltName extension, read with our own parser; "" when there is none.
    static string ReadUpn(X509Certificate2 cert)
    {
        if (cert.Extensions["2.5.29.17"] is not { } san) return "";
        var names = new AsnReader(san.RawData, AsnEncodingRules.DER).ReadSequence();
        var otherName = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
        while (names.HasData)
        {
            if (names.PeekTag() != otherName) { names.ReadEncodedValue(); continue; }
            var name = names.ReadSequence(otherName);
            var typeId = name.ReadObjectIdentifier();
            var value = name.ReadSequence(otherName);
            if (typeId == UpnOid) return value.ReadCharacterString(UniversalTagNumber.UTF8String);
        }
        return "";
    }
}
