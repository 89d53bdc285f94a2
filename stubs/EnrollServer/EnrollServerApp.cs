// STAND-IN for the enrollment server (SCE-Enroll-CSR.md): hands out single-use challenges and, for a CSR bound to a
// FIDO assertion of a registered security key, issues a smart-card logon certificate from a CA made at start.
// Args: ASP.NET's --urls, --rp RP (the relying party it pins clients to), --cred key.pem=upn (repeatable; the key
// file stands for the registered credential, an empty upn gets a certificate without UPN).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SoftCardEmulator.EnrollServer;

public static class EnrollServerApp
{
    record EnrollRequest(byte[] CsrDer, byte[] Challenge, byte[] CredId, byte[] AuthData, byte[] Sig, byte[] Binding, byte[] BindingPublicKey);

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var rp = app.Configuration["rp"] ?? "localhost";
        var rpHash = SHA256.HashData(Encoding.UTF8.GetBytes(rp));

        // Registered credentials by credId = SHA-256(uncompressed public point).
        var credentials = new Dictionary<string, (ECDsa Key, string Upn)>();
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] != "--cred") continue;
            var split = args[i + 1].LastIndexOf('=');
            var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(args[i + 1][..split]));
            var q = key.ExportParameters(false).Q;
            credentials[Convert.ToHexString(SHA256.HashData([0x04, .. q.X!, .. q.Y!]))] = (key, args[i + 1][(split + 1)..]);
        }

        var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=SoftCardEmulator Test Enrollment CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

        var challenges = new ConcurrentDictionary<string, byte>();
        app.MapGet("/challenge", () =>
        {
            var nonce = RandomNumberGenerator.GetBytes(32);
            challenges[Convert.ToHexString(nonce)] = 0;
            return new { nonce, rpId = rp };
        });

        app.MapPost("/enroll", (EnrollRequest r) =>
        {
            static IResult Refuse(string reason) => Results.Text(reason, statusCode: StatusCodes.Status400BadRequest);

            if (!challenges.TryRemove(Convert.ToHexString(r.Challenge), out _)) return Refuse("unknown or already used challenge");
            if (!credentials.TryGetValue(Convert.ToHexString(r.CredId), out var credential)) return Refuse("unknown credential");
            if (r.AuthData.Length < 37 || !r.AuthData.AsSpan(0, 32).SequenceEqual(rpHash)) return Refuse($"the assertion is not for relying party '{rp}'");
            byte[] signedData = [.. r.AuthData, .. SHA256.HashData([.. r.Challenge, .. r.BindingPublicKey])];
            if (!credential.Key.VerifyData(signedData, r.Sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return Refuse("the assertion signature does not verify");

            CertificateRequest csr;
            try
            {
                using var binding = ECDsa.Create();
                binding.ImportSubjectPublicKeyInfo(r.BindingPublicKey, out _);
                if (!binding.VerifyData(r.CsrDer, r.Binding, HashAlgorithmName.SHA256)) return Refuse("the CSR is not bound to this assertion");
                csr = CertificateRequest.LoadSigningRequest(r.CsrDer, HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException ex) { return Refuse($"bad binding key or CSR: {ex.Message}"); }

            if (credential.Upn.Length > 0)
            {
                var san = new SubjectAlternativeNameBuilder();
                san.AddUserPrincipalName(credential.Upn);
                csr.CertificateExtensions.Add(san.Build());
            }
            csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                [new Oid("1.3.6.1.4.1.311.20.2.2"), new Oid("1.3.6.1.5.5.7.3.2")], false));   // smart-card logon, client auth
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            using var cert = csr.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serial);
            return Results.Ok(new { certDer = cert.RawData, caCertDer = ca.RawData });
        });
        return app;
    }
}
