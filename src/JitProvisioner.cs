using System.Security.Cryptography;

namespace SoftCardEmulator.Card;

// Resets the card, makes its FIDO assertion (the user TAPS), then fetches + attaches + reinserts a fresh cert.
public static class JitProvisioner
{
    /// <summary>
    /// Ok is true only on the success path, where Error is null and Upn carries the account the
    /// issued cert names. Every failure sets Ok false with a user-facing Error and no Upn.
    /// </summary>
    public sealed record Result(bool Ok, string? Error, string? Upn = null);

    // The assertion the credential provider already made for the sign-in it was submitted for (SCE-Async-JIT-ProvisioningCommand.md).
    public sealed record PreAssertion(byte[] Nonce, byte[] CredId, byte[] AuthData, byte[] Sig, byte[] HmacSecret,
        string? RpId, EnrollBinding? Binding);

    /// <summary>
    /// Expected failures come back as a failed Result rather than an exception. An uncommitted
    /// pending profile is always disposed in the finally block.
    /// </summary>
    public static async Task<Result> ProvisionAsync(
        CardProfileStore store, ICardConnection conn, byte[] atr, SignAuthorization signAuth,
        string rpId, string serverUrl, string authPin, bool devIgnoreCertErrors, Action<string> log,
        bool verbose = false, PreAssertion? pre = null, CardEdgePolicy? policy = null)
    {
        // Checked before the pending profile is created or any tap is requested, so a missing
        // server costs nothing.
        if (string.IsNullOrWhiteSpace(serverUrl))
            return new Result(false, "the enrollment server is not configured");

        // Resolve the profile cert + container BEFORE resetting/reinserting: on first use that's TPM key gen + cert
        // fetch; doing it last would strand the emulator without the cert this JIT run came for.
        var profile = store.CreatePending();
        // Set true only after CommitPending. Until then the finally block disposes the pending
        // profile, so no failed run leaves it behind.
        var committed = false;

        // FIDO hmac-secret (the K protecting the card's NV key). Set by the card's own flow or adopted from
        // `pre`; handed to the card afterwards so it can serve sign-requests (GetSignature) without a second tap.
        byte[]? fidoSecret = null;
        // Starts as the binding `pre` carries. Without `pre` it is replaced by one made here, and
        // only that one is disposed.
        var bindingKey = pre?.Binding;
        EnrollBinding? ownBinding = null;   // dispose only a binding created here, never the one `pre` carries
        try
        {
            using var client = new ServerEnrollClient(serverUrl, devIgnoreCertErrors, log);

            // The server is the authority on the FIDO relying party (SCE-Enroll-CSR.md): it advertises the one it pins
            // us to, and our assertion must cover exactly that. `rpId` is only the fallback for an older server that
            // advertises nothing. When the CP supplied an assertion it was already built from this relying party.
            var rpEffective = rpId;

            byte[] nonce, credId, authData, sig, csrDer, binding;
            EnrollResult enr;
            string upn;
            if (pre is null)
            {
                ChallengeInfo chal;
                try { chal = await client.GetChallengeExAsync(); }
                catch (ServerEnrollException ex) { log($"JIT: {ex.Message}"); return new Result(false, ex.Message); }

                if (!string.IsNullOrWhiteSpace(chal.RpId))
                {
                    // The case-insensitive comparison only decides whether to log the switch. The
                    // server's value is used either way.
                    if (!string.Equals(chal.RpId, rpId, StringComparison.OrdinalIgnoreCase))
                        log($"JIT: using server-advertised rpId '{chal.RpId}' (was '{rpId}').");
                    rpEffective = chal.RpId;
                }

                // The binding key (SCE-Security-Audit-2026-07.md §2.1) must exist BEFORE the tap, because the signed
                // client-data hash covers sha256(nonce ‖ public key): the assertion binds the CSR we intend to send.
                ownBinding = bindingKey = EnrollBinding.Create();

                log("JIT: tap your security key to set up sign-in…");
                // The out fidoSecret is the same array that the finally block zeroes on every exit
                // path.
                if (!FidoServerEnroll.AssertHmac(rpEffective, bindingKey.ClientDataHash(chal.Nonce), authPin, out credId, out authData,
                        out sig, out fidoSecret, out var fidoErr, out var fidoCode))
                { log($"JIT: assertion failed ({fidoErr})."); return new Result(false, FidoServerEnroll.AssertFailureMessage(fidoCode)); }
                nonce = chal.Nonce;
            }
            else
            {
                nonce = pre.Nonce;
                credId = pre.CredId;
                authData = pre.AuthData;
                sig = pre.Sig;
                // Cloned so that zeroing fidoSecret in the finally block never wipes the caller's
                // pre.HmacSecret.
                fidoSecret = (byte[])pre.HmacSecret.Clone();
                // A blank pre.RpId keeps the rpId argument as the relying party.
                if (!string.IsNullOrWhiteSpace(pre.RpId)) rpEffective = pre.RpId;
                log($"JIT: using the assertion the CP already made (credId={credId.Length}B, rp='{rpEffective}') - no second tap.");
            }

            // Resolve the FIDO-derived per-account secret + our TPM key pair (deterministic once present).
            try { profile.Provision(fidoSecret, log); }
            catch (Exception ex)
            {
                // Pinpoint WHICH TPM operation failed, so an NV failure is not mistaken for a key-generation one.
                bool nvGate =
                    (ex is Tpm2Lib.TpmException tpmEx && (tpmEx.Message.Contains("NvDefineSpace", StringComparison.OrdinalIgnoreCase) ||
                                                          tpmEx.Message.Contains("NvWrite", StringComparison.OrdinalIgnoreCase))) ||
                    ex.Message.Contains("NV index", StringComparison.OrdinalIgnoreCase);
                // The NV-versus-key split is made on exception message text alone, so a
                // differently worded NV error is reported as a key failure.
                log($"JIT: could not create the TPM key: {ex.Message}" + (nvGate
                    ? "  <- this is the NV index, not the key. Run 'SoftCardEmulator --spike-nv' ELEVATED on this " +
                      "machine: if gate 1 fails here, this PC cannot host a card at all."
                    : ""));
                return new Result(false, nvGate ? "this PC's TPM will not allow the card's storage to be set up (see the service log)" : "could not create the card key in the TPM (is TPM 2.0 ready?)");
            }

            profile.RecordCredential(credId);
            try { csrDer = FidoServerEnroll.BuildCardCsr(profile, fidoSecret); }
            catch (Exception ex) { log($"JIT: CSR proof-of-possession failed: {ex.Message}"); return new Result(false, "the card could not sign its enrollment request"); }

            // Counter-sign the CSR with the key the assertion just bound. A missing binding is a programming error,
            // not a condition we paper over with an unbound CSR: the server has no way to refuse one
            // (SCE-Security-Audit-2026-07.md §4.11.2 has the attack).
            if (bindingKey is null) { log("JIT: BUG - no enrollment binding key; refusing to send an unbound CSR."); return new Result(false, "the enrollment request could not be bound to your security key"); }
            try { binding = bindingKey.SignCsr(csrDer); }
            catch (Exception ex) { log($"JIT: could not bind the CSR to the tap: {ex.Message}"); return new Result(false, "the enrollment request could not be bound to your security key"); }
            try
            {
                enr = await client.EnrollAsync(
                        csrDer: csrDer, challenge: nonce, credId: credId, authData: authData, sig: sig,
                        binding: binding, bindingPublicKey: bindingKey.PublicKeySpki);
            }
            catch (ServerEnrollException ex) { log($"JIT: {ex.Message}"); return new Result(false, ex.Message); }

            // Must come first, because CertUpn is read from the attached cert.
            profile.AttachCert(enr.CertDer);
            upn = profile.CertUpn;   // read from the issued cert (our own parser; no X509Store)
            // Returning here leaves committed false, so the pending profile is disposed and the
            // active card is never changed.
            if (string.IsNullOrWhiteSpace(upn))
            {
                log("JIT: the issued certificate carries no UPN SAN - cannot tell which account it is for.");
                return new Result(false, "the issued certificate does not name an account (check the CA template)");
            }

            // Promote pending -> upn.
            profile = store.CommitPending(profile, upn);
            committed = true;
            log($"JIT: card provisioned for '{upn}' (profile {profile.ProfileDir}).");

            // Persist the server's CA cert next to the profile so Run-CardReader.ps1 can build an offline issuer chain — Windows BCrypt
            // cannot use an inline-only (OtherCertificates) cert as a non-root intermediate (SCE-Possession-ClientCert-2026-06.md) - and so whoever holds the card
            // ALSO holds the CA it chains to: the CP re-anchors a card trusted against this exact file instead of one
            // from the store (SCE-Security-Audit-2026-07.md §4.2).
            try
            {
                var caPath = Path.Combine(profile.ProfileDir, "ca-cert.der");
                // A failure here is only logged. Provisioning still succeeds without ca-cert.der.
                File.WriteAllBytes(caPath, enr.CaCertDer);
                log($"JIT: issued + attached card-cert.der ({enr.CertDer.Length}B, expires {profile.CertNotAfter:u}); saved CA -> {caPath} ({enr.CaCertDer.Length}B).");
            }
            catch (Exception ex)
            {
                log($"JIT: issued + attached card-cert.der ({enr.CertDer.Length}B); CA cert {enr.CaCertDer.Length}B " +
                    $"(WARNING: could not save ca-cert.der: {ex.Message}).");
            }

            // Seed the card's logon container so the smart-card Credential Provider's virtual-container enumerator lists it -> the card
            // appears as a tile right after this (real) enrollment (SCE-Async-SecurityTokenEmulation.md gate 5).
            FidoServerBinding.SeedLogonContainer(profile, log);
            FidoServerBinding.SeedRegistry(rpEffective, serverUrl, log);

            // Build the provisioned card and hot-insert it under the SAME reader (WinRT card-change event; no Remove-PnpDevice).
            // From the client cert on it is the GIDS card; the policy (SCE-Async-SecurityTokenEmulation.md §7) arrives here
            // and reaches the new card object too.
            var card = new GidsCard(log, profile, signAuth, atr, verbose, policy);
            conn.ReplaceCardAndReinsert(card);
            store.SetActive(upn, profile);  // only now: a failed JIT leaves the previously-active card selected + intact
            log($"JIT: provisioned card for '{upn}' reinserted; Windows will re-read the new container + cert.");

            // We already asserted here, so hand the FIDO secret straight to the card - the first login
            // (which hits while we're still exchanging the cert) can sign without a SECOND tap.
            signAuth.Arm(fidoSecret);
            log($"JIT: card FIDO-armed (NV index 0x{profile.NvIndexHandle:X8}) for {SignAuthorization.DefaultTtl.TotalSeconds:0}s " +
                "from the provisioning tap - first login can sign now.");

            // Reached only after commit, reinsert and SetActive have all completed.
            return new Result(true, null, upn);
        }
        finally
        {
            // Runs on success and failure alike. `pre`'s array is untouched because only a clone
            // was taken.
            if (fidoSecret is not null) CryptographicOperations.ZeroMemory(fidoSecret);   // SCE-Security-Audit-2026-07.md §2.4
            ownBinding?.Dispose();
            // Dispose errors are swallowed so they cannot replace the Result being returned or an
            // exception already in flight.
            if (!committed) { try { profile.Dispose(); } catch { } }
        }
    }
}
