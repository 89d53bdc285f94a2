using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Tpm2Lib;

namespace SoftCardEmulator.Card;

// Computes TPM policy digests offline (SHA-256, the firmware policy algorithm).
static class PolicyDigest
{
    public const TpmAlgId Hash = TpmAlgId.Sha256;
    /// <summary>
    /// Every zero-start digest copies from this array, so its bytes must stay zero.
    /// </summary>
    public static readonly byte[] Zero = new byte[32];   // H_alg zero, the policy-session seed

    // One policy command's effect on the digest:
    // H(H(oldDigest || commandCode || nameOfReferencedEntity) || policyRef).
    public static byte[] Update(byte[] start, TpmCc commandCode, byte[] name, byte[] policyRef)
    {
        // Length is 32 + 4 + name length; a 34-byte SHA-256 Name gives a 70-byte buffer.
        var buf = new byte[start.Length + 4 + name.Length];
        start.CopyTo(buf, 0);
        // The TPM marshals command codes as 4-byte big-endian integers.
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(start.Length, 4), (uint)commandCode);
        name.CopyTo(buf, start.Length + 4);
        var step = SHA256.HashData(buf);
        // The second hash always runs; with an empty policyRef the result is H(step), not step.
        var combined = new byte[step.Length + policyRef.Length];
        step.CopyTo(combined, 0);
        policyRef.CopyTo(combined, step.Length);
        return SHA256.HashData(combined);
    }

    // PolicyAuthorizeNV from a zero start: H(zero || commandCode || nvName),
    // without a policyRef step.
    public static byte[] AuthorizeNv(byte[] nvName)
    {
        var buf = new byte[Zero.Length + 4 + nvName.Length];
        Zero.CopyTo(buf, 0);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(Zero.Length, 4), (uint)TpmCc.PolicyAuthorizeNV);
        nvName.CopyTo(buf, Zero.Length + 4);
        return SHA256.HashData(buf);
    }

    // PolicySecret from a zero start over the Name of the authorizing entity.
    public static byte[] Secret(byte[] authName) =>
        Update(Zero, TpmCc.PolicySecret, authName, Array.Empty<byte>());

    // PolicyAuthorizeNV digest from a trial session, cross-checked against AuthorizeNv.
    public static byte[] AuthorizeNvChecked(Tpm2 tpm, TpmHandle nvHandle)
    {
        tpm.NvReadPublic(nvHandle, out var nvName);
        var trial = TrialAuthorizeNv(tpm, nvHandle);
        var expected = AuthorizeNv(nvName);
        // Also false when the lengths differ, so a short or long trial digest is rejected.
        if (!CryptographicOperations.FixedTimeEquals(trial, expected))
            throw new CryptographicException($"PolicyAuthorizeNV digest disagreement - trial session says {Convert.ToHexString(trial)}, " +
                $"the spec says {Convert.ToHexString(expected)}. Refusing to bake either into a key.");
        return trial;
    }

    // PolicySecret digest from a trial session over the epoch primary,
    // cross-checked against Secret(epochName).
    public static byte[] SecretChecked(Tpm2 tpm, TpmHandle epochHandle, byte[] epochName, byte[] epochAuth)
    {
        var trial = TrialSecret(tpm, epochHandle, epochAuth);
        var expected = Secret(epochName);
        if (!CryptographicOperations.FixedTimeEquals(trial, expected))
            throw new CryptographicException($"PolicySecret digest disagreement - trial session says {Convert.ToHexString(trial)}, " +
                $"the spec says {Convert.ToHexString(expected)}. Refusing to commit either to NV.");
        return trial;
    }

    // Throwaway trial session running PolicyAuthorizeNV; the session is flushed afterwards.
    static byte[] TrialAuthorizeNv(Tpm2 tpm, TpmHandle nvHandle)
    {
        AuthSession? session = null;
        try
        {
            session = tpm.StartAuthSessionEx(TpmSe.Trial, Hash);
            // nvHandle is both the authorization handle and the index, so the index authorizes
            // itself.
            tpm.PolicyAuthorizeNV(nvHandle, nvHandle, session.Handle);
            return tpm.PolicyGetDigest(session.Handle);
        }
        finally
        {
            // Flush errors are swallowed so they cannot replace the returned digest or the
            // exception already in flight.
            if (session != null) try { tpm.FlushContext(session.Handle); } catch { }
        }
    }

    // Trial session with PolicySecret over the epoch primary, using `epochAuth`
    // as its auth for the duration and restoring the previous auth afterwards.
    static byte[] TrialSecret(Tpm2 tpm, TpmHandle epochHandle, byte[] epochAuth)
    {
        AuthSession? session = null;
        // A null Auth is saved as an empty array, so a handle that had no Auth comes back with an
        // empty one rather than null.
        var originalAuth = epochHandle.Auth ?? Array.Empty<byte>();
        try
        {
            epochHandle.Auth = epochAuth;
            session = tpm.StartAuthSessionEx(TpmSe.Trial, Hash);
            // nonceTpm, cpHash and policyRef are empty, expiration is zero.
            tpm.PolicySecret(epochHandle, session.Handle, Array.Empty<byte>(),
                             Array.Empty<byte>(), Array.Empty<byte>(), 0, out _);
            return tpm.PolicyGetDigest(session.Handle);
        }
        finally
        {
            // Restored before the flush and on every path, including when PolicySecret throws, so
            // the handle never keeps epochAuth.
            epochHandle.Auth = originalAuth;
            if (session != null) try { tpm.FlushContext(session.Handle); } catch { }
        }
    }
}
