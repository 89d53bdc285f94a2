using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SoftCardEmulator.Card;

/// <summary>
/// Builds the card CSR and runs FIDO hmac-secret assertions through the native helper DLL.
/// </summary>
public static class FidoServerEnroll
{
    private const string NativeDll = "ValvavanFidoAdLogonFidoNative.dll";
    private const int ClientDataHashBytes = 32;

    // Error codes returned by the native helper. An unlisted code falls through to the generic
    // retry message.
    private const int FidoErrBufferTooSmall = -12;
    private const int FidoErrUnsupportedExtension = 22;
    private const int FidoErrUnsupportedOption = 43;
    private const int FidoErrNoCredentials = 46;
    private const int FidoErrUserActionTimeout = 47;
    private const int FidoErrNotAllowed = 48;
    private const int FidoErrPinInvalid = 49;
    private const int FidoErrPinBlocked = 50;
    private const int FidoErrPinAuthInvalid = 51;
    private const int FidoErrPinAuthBlocked = 52;
    private const int FidoErrPinNotSet = 53;
    private const int FidoErrPinRequired = 54;
    private const int FidoErrActionTimeout = 58;
    private const int FidoErrUvBlocked = 60;
    private const int FidoErrUvInvalid = 63;
    private const int FidoErrUnauthorizedPerm = 64;

    [DllImport(NativeDll, EntryPoint = "prov_assert_hmac_multi")]
    private static extern int ProvAssertHmacMulti(
        [MarshalAs(UnmanagedType.LPStr)] string rpId,
        IntPtr[] credIds,
        nuint[] credIdLens,
        nuint nCred,
        byte[] clientDataHash,
        [MarshalAs(UnmanagedType.LPStr)] string? pin,
        byte[] usedCredIdOut,
        ref nuint usedCredIdLen,
        byte[] authDataOut,
        ref nuint authDataLen,
        byte[] sigOut,
        ref nuint sigLen,
        byte[] hmacOut,
        ref nuint hmacLen);

    [DllImport(NativeDll, EntryPoint = "prov_strerr")]
    private static extern IntPtr ProvStrerr(int err);

    internal static byte[] BuildCardCsr(CardProfile profile, byte[] authValue)
    {
        using var publicRsa = profile.CreatePublicRsa();
        var publicKey = new PublicKey(publicRsa);
        var request = new CertificateRequest(
            new X500DistinguishedName("CN=Valvavan FIDO Logon"),
            publicKey,
            HashAlgorithmName.SHA256);

        // The CSR's proof-of-possession signature is produced by the card profile, not by the RSA
        // object above.
        return request.CreateSigningRequest(new CardAuthValueRsaSignatureGenerator(profile, authValue));
    }

    internal static bool AssertHmac(
        string rpId,
        byte[] clientDataHash,
        string? authPin,
        out byte[] usedCredId,
        out byte[] authData,
        out byte[] sig,
        out byte[] hmacSecret,
        out string err,
        out int rcOut)
    {
        // The out values are assigned before validation, so every failure path returns empty
        // arrays and an empty error.
        usedCredId = Array.Empty<byte>();
        authData = Array.Empty<byte>();
        sig = Array.Empty<byte>();
        hmacSecret = Array.Empty<byte>();
        err = "";
        rcOut = 0;

        // A wrong-sized hash throws instead of returning false, because it is a caller bug rather
        // than a key failure.
        if (clientDataHash is null || clientDataHash.Length != ClientDataHashBytes)
            throw new ArgumentException($"the client-data hash must be exactly {ClientDataHashBytes} bytes", nameof(clientDataHash));

        // Each capacity goes in as the buffer size and comes back as the byte count the helper
        // wrote or needs.
        var usedCredIdCap = (nuint)256;
        var authDataCap = (nuint)512;
        var sigCap = (nuint)256;
        // The hmac-secret output is expected to be the same 32 bytes as the client-data hash.
        var hmacCap = (nuint)ClientDataHashBytes;
        var usedCredIdOut = new byte[(int)usedCredIdCap];
        var authDataOut = new byte[(int)authDataCap];
        var sigOut = new byte[(int)sigCap];
        var hmacOut = new byte[(int)hmacCap];
        // No allow-list is passed (the count is 0). The credential the helper actually used comes
        // back in usedCredIdOut.
        var credIds = Array.Empty<IntPtr>();
        var credIdLens = Array.Empty<nuint>();

        var rc = ProvAssertHmacMulti(
            rpId,
            credIds,
            credIdLens,
            0,
            clientDataHash,
            string.IsNullOrEmpty(authPin) ? null : authPin,
            usedCredIdOut,
            ref usedCredIdCap,
            authDataOut,
            ref authDataCap,
            sigOut,
            ref sigCap,
            hmacOut,
            ref hmacCap);

        // There is only one retry. If the second call also returns -12, the code drops to the
        // failure path with that code.
        if (rc == FidoErrBufferTooSmall)
        {
            // Grow every buffer the helper reported as too small, then retry once.
            if ((int)usedCredIdCap > usedCredIdOut.Length) usedCredIdOut = new byte[(int)usedCredIdCap];
            if ((int)authDataCap > authDataOut.Length) authDataOut = new byte[(int)authDataCap];
            if ((int)sigCap > sigOut.Length) sigOut = new byte[(int)sigCap];
            if ((int)hmacCap > hmacOut.Length) hmacOut = new byte[(int)hmacCap];

            rc = ProvAssertHmacMulti(
                rpId,
                credIds,
                credIdLens,
                0,
                clientDataHash,
                string.IsNullOrEmpty(authPin) ? null : authPin,
                usedCredIdOut,
                ref usedCredIdCap,
                authDataOut,
                ref authDataCap,
                sigOut,
                ref sigCap,
                hmacOut,
                ref hmacCap);
        }

        if (rc != 0)
        {
            // If the helper returns a null message pointer, PtrToStringAnsi yields null and the
            // text falls back to "unknown".
            err = $"rc={rc} ({Marshal.PtrToStringAnsi(ProvStrerr(rc)) ?? "unknown"})";
            rcOut = rc;
            return false;
        }

        // Slicing copies each buffer down to the exact length returned, so callers never see
        // unused trailing bytes.
        usedCredId = usedCredIdOut[..(int)usedCredIdCap];
        authData = authDataOut[..(int)authDataCap];
        sig = sigOut[..(int)sigCap];
        hmacSecret = hmacOut[..(int)hmacCap];
        return true;
    }

    /// <summary>
    /// PIN and UV rejections all ask for the PIN again, while the blocked states ask the user to
    /// unlock the key first.
    /// </summary>
    internal static string AssertFailureMessage(int rc) => rc switch
    {
        FidoErrPinInvalid or FidoErrPinAuthInvalid or FidoErrPinNotSet or FidoErrPinRequired or FidoErrUvInvalid or FidoErrUnauthorizedPerm
            => "enter your security key's PIN and try again - the key has to verify you before this PC can be set up for you",
        FidoErrPinBlocked or FidoErrPinAuthBlocked or FidoErrUvBlocked
            => "this security key's PIN is blocked - unplug it, plug it back in, or unlock it before trying again",
        FidoErrUnsupportedExtension or FidoErrUnsupportedOption
            => "this security key's passkey was not registered for Windows sign-in - register it again with PRF/hmac-secret enabled",
        FidoErrNoCredentials
            => "this security key holds no sign-in credential for this PC - register it for logon first",
        FidoErrUserActionTimeout or FidoErrActionTimeout
            => "the security key was not touched in time - try again and touch it while it flashes",
        FidoErrNotAllowed
            => "no security key was available - insert it (or hold it on the reader) and try again",
        _ => "security-key sign-in failed; tap the key and retry",
    };

    /// <summary>
    /// This generator builds the PKCS#1 v1.5 DigestInfo itself and lets the card profile sign it
    /// with the auth value. The algorithm identifier and the public key come from a helper built
    /// only from the public key.
    /// </summary>
    private sealed class CardAuthValueRsaSignatureGenerator : X509SignatureGenerator
    {
        // DER DigestInfo prefix for SHA-256 (RSA PKCS#1 v1.5).
        private static readonly byte[] Sha256DigestInfoPrefix = new byte[]
        {
            0x30, 0x31,
            0x30, 0x0d,
            0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01,
            0x05, 0x00,
            0x04, 0x20,
        };

        private readonly CardProfile _profile;
        private readonly byte[] _authValue;
        private readonly RSA _publicRsa;
        private readonly X509SignatureGenerator _helper;

        public CardAuthValueRsaSignatureGenerator(CardProfile profile, byte[] authValue)
        {
            _profile = profile;
            _authValue = authValue;
            _publicRsa = profile.CreatePublicRsa();
            _helper = CreateForRSA(_publicRsa, RSASignaturePadding.Pkcs1);
        }

        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
        {
            return _helper.GetSignatureAlgorithmIdentifier(hashAlgorithm);
        }

        protected override PublicKey BuildPublicKey()
        {
            return _helper.PublicKey;
        }

        public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
        {
            // The DigestInfo prefix is specific to SHA-256, so any other hash would produce a
            // malformed signature. BuildCardCsr always requests SHA-256.
            if (hashAlgorithm != HashAlgorithmName.SHA256)
                throw new NotSupportedException("card CSR proof-of-possession is SHA-256 only");

            var hash = SHA256.HashData(data);
            // The 19-byte prefix plus the 32-byte hash gives a 51-byte DigestInfo.
            var digestInfo = new byte[Sha256DigestInfoPrefix.Length + hash.Length];
            Buffer.BlockCopy(Sha256DigestInfoPrefix, 0, digestInfo, 0, Sha256DigestInfoPrefix.Length);
            Buffer.BlockCopy(hash, 0, digestInfo, Sha256DigestInfoPrefix.Length, hash.Length);
            return _profile.Sign(digestInfo, _authValue);
        }
    }
}
