using System.Security.Cryptography;

namespace SoftCardEmulator.Card;

// The one-use P-256 key that binds the CSR to the FIDO tap (SCE-Security-Audit-2026-07.md §2.1): the assertion signs
// sha256(nonce ‖ its public key), and the key counter-signs the CSR, so the server can tell the two belong together.
public sealed class EnrollBinding : IDisposable
{
    readonly ECDsa _key;

    EnrollBinding(ECDsa key)
    {
        _key = key;
        PublicKeySpki = key.ExportSubjectPublicKeyInfo();
    }

    public static EnrollBinding Create() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    // SubjectPublicKeyInfo DER.
    public byte[] PublicKeySpki { get; }

    public byte[] ClientDataHash(byte[] nonce) => SHA256.HashData([.. nonce, .. PublicKeySpki]);

    public byte[] SignCsr(byte[] csrDer) => _key.SignData(csrDer, HashAlgorithmName.SHA256);

    public void Dispose() => _key.Dispose();
}
