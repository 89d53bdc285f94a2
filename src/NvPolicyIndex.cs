using System.Buffers.Binary;
using Tpm2Lib;

namespace SoftCardEmulator.Card;

// Owns the card's TPM NV indices.
//
// Each card is given its own index out of a small fixed range. A fresh index is picked by enumerating which
// slots of the range are already defined and defining the first free one; losing a race for a slot
// (TPM_RC_NV_DEFINED) simply moves on to the next one. The range is never grown and another card's index is
// never reused: once every slot is taken, provisioning is refused loudly, unless the operator has allowed
// orphaned indices (defined but claimed by no profile) to be released first.
static class NvPolicyIndex
{
    /// <summary>
    /// The range covers 0x01515000 through 0x0151503F, which is 64 handles.
    /// </summary>
    public const uint RangeBase = 0x0151_5000;
    public const uint RangeCount = 64;
    // 2-byte algorithm id + 32-byte SHA-256 digest.
    public const ushort ContentsSize = 34;

    //   OWNERWRITE | AUTHREAD | NO_DA, ordinary index, no policy.
    const NvAttr Attributes = NvAttr.Ownerwrite | NvAttr.Authread | NvAttr.NoDa;

    // The indices currently claimed by a profile. Null where nothing supplies it, in which case no orphan
    // sweep is attempted before refusing.
    public static Func<IReadOnlyCollection<uint>>? ClaimedIndexes { get; set; }

    // Off by default: true releases orphaned indices BEFORE refusing, which is a data-loss choice made by the operator.
    public static bool MayReclaimOnExhaustion { get; set; }

    // Defines the next unclaimed index in the range; throws once the range is exhausted.
    public static uint Define(Tpm2 tpm, Action<string> log)
    {
        // Try a plain pass first. Reclaiming is considered only once every slot is taken.
        var handle = TryDefine(tpm, log);
        if (handle != 0) return handle;
        try
        {
            if (MayReclaimOnExhaustion)
            {
                // Sweep the orphans and retry ONCE; one retry bounds the cost of being wrong.
                var claimed = ClaimedIndexes;
                // claimed() is evaluated at exhaustion time, not at startup. A second pass runs
                // only if the sweep actually released an index.
                if (claimed is not null && SweepOrphans(tpm, claimed(), log, dryRun: false) > 0)
                {
                    handle = TryDefine(tpm, log);
                    if (handle != 0) return handle;
                }
            }
        }
        catch (Exception ex)
        {
            // A failed sweep falls through to the same refusal as an exhausted range.
            log($"card NV: could not sweep the range before refusing ({ex.Message}).");
        }
        throw new InvalidOperationException($"all {RangeCount} card NV index slots from 0x{RangeBase:X8} are in use and none of them is " +
            "unclaimed - this machine cannot hold another card. Remove a stale profile directory (which releases its index) and retry.");
    }

    // One pass over the range. Returns 0 when no free slot could be defined.
    static uint TryDefine(Tpm2 tpm, Action<string> log)
    {
        // This is a snapshot. A slot defined after it is taken surfaces as NvDefined and is
        // skipped below.
        var defined = DefinedInRange(tpm);
        for (uint i = 0; i < RangeCount; i++)
        {
            var handle = RangeBase + i;
            if (defined.Contains(handle)) continue;

            // Empty auth value and 34 bytes of data, laid out as in Write.
            var pub = new NvPublic(new TpmHandle(handle), TpmAlgId.Sha256, Attributes, Array.Empty<byte>(), ContentsSize);
            try
            {
                tpm.NvDefineSpace(TpmHandle.RhOwner, Array.Empty<byte>(), pub);
                log($"card NV: defined index 0x{handle:X8} ({ContentsSize}B, ORDINARY|AUTHREAD|OWNERWRITE|NO_DA).");
                return handle;
            }
            catch (TpmException) when (tpm._GetLastResponseCode() == TpmRc.NvDefined)
            {
                // Defined by someone else since the enumeration; try the next slot.
                continue;
            }
        }
        // 0 works as the "none" sentinel because RangeBase is nonzero, so 0 is never a handle in
        // the range.
        return 0;
    }

    // READ-ONLY enumeration of the defined indices in the range.
    public static IReadOnlyCollection<uint> Enumerate(Tpm2 tpm) => DefinedInRange(tpm);

    // Undefines every index in the RANGE that `claimed` does not own, and reports how many were released.
    // ONLY THE RANGE -- never anything else on the TPM.
    //
    // `dryRun` enumerates and reports without undefining.
    public static int SweepOrphans(Tpm2 tpm, IReadOnlyCollection<uint> claimed,
                                   Action<string> log, bool dryRun)
    {
        var owned = new HashSet<uint>(claimed);
        var defined = DefinedInRange(tpm);
        var orphans = defined.Where(h => !owned.Contains(h)).OrderBy(h => h).ToList();
        // The warning below fires at 48 of 64 slots, i.e. three quarters full.
        log($"card NV: {defined.Count}/{RangeCount} slots defined, {owned.Count} claimed by a profile, {orphans.Count} orphaned.");
        // Headroom WARNING, not a fail: say so in the log before nobody can provision.
        if (defined.Count >= 48)
            log($"card NV: WARNING - {defined.Count} of {RangeCount} slots are in use. Once the range is " +
                "full no account can be provisioned on this machine until indices are reclaimed.");
        if (orphans.Count == 0) return 0;

        int released = 0;
        foreach (var h in orphans)
        {
            // A dry run counts each orphan as released, so its return value equals what a real
            // sweep would attempt.
            if (dryRun) { log($"card NV: would release orphaned index 0x{h:X8}."); released++; continue; }
            if (Undefine(tpm, h, log)) released++;
        }
        log($"card NV: sweep {(dryRun ? "would release" : "released")} {released} orphaned index(es).");
        return released;
    }

    /// <summary>
    /// Returns true when there was nothing to do, including out-of-range handles. Returns false
    /// only when the TPM refused.
    /// </summary>
    public static bool Undefine(Tpm2 tpm, uint handle, Action<string> log)
    {
        // Never touch anything outside the card's range.
        if (!InRange(handle))
            return true;
        try
        {
            tpm.NvUndefineSpace(TpmHandle.RhOwner, new TpmHandle(handle));
            log($"card NV: released index 0x{handle:X8}.");
            return true;
        }
        catch (Exception ex)
        {
            // Never fatal -- an index we could not release beats aborting an account deletion over it.
            log($"card NV: could NOT release index 0x{handle:X8} ({ex.Message}) - it will stay defined " +
                "until something undefines it by hand.");
            return false;
        }
    }

    public static void Write(Tpm2 tpm, uint handle, byte[] policyDigest)
    {
        // 32 bytes is the SHA-256 digest size. Anything else would not fit the 34-byte layout.
        if (policyDigest.Length != 32) throw new ArgumentException("expected a 32-byte digest", nameof(policyDigest));
        var contents = new byte[ContentsSize];
        // Layout is bytes 0-1 holding the algorithm id big-endian, then bytes 2-33 holding the
        // digest.
        BinaryPrimitives.WriteUInt16BigEndian(contents, (ushort)TpmAlgId.Sha256);
        policyDigest.CopyTo(contents.AsSpan(2));
        // NvWrite, not NvWriteLock: the digest may legitimately be updated (card/cert re-provision).
        tpm.NvWrite(TpmHandle.RhOwner, new TpmHandle(handle), contents, 0);
    }

    // The digest stored in an index, or null if it isn't one of ours.
    public static byte[]? TryReadDigest(Tpm2 tpm, uint handle)
    {
        try
        {
            // The index authorizes its own read, matching the AUTHREAD attribute with an empty
            // auth value.
            var contents = tpm.NvRead(new TpmHandle(handle), new TpmHandle(handle), ContentsSize, 0);
            if (contents.Length != ContentsSize) return null;
            if ((TpmAlgId)BinaryPrimitives.ReadUInt16BigEndian(contents) != TpmAlgId.Sha256) return null;
            // A wrong size or an algorithm other than SHA-256 returns null above. Otherwise this
            // is the 32-byte digest.
            return contents[2..];
        }
        catch (Exception) { return null; } // index absent / not readable on this TPM
    }

    // Whether an index is defined at all. NV_ReadPublic needs no authorization; any failure counts as "not defined".
    public static bool Exists(Tpm2 tpm, uint handle)
    {
        try { tpm.NvReadPublic(new TpmHandle(handle), out _); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Half-open range, e.g. 0x0151503F is in and RangeBase + 64 = 0x01515040 is out.
    /// </summary>
    public static bool InRange(uint handle) => handle >= RangeBase && handle < RangeBase + RangeCount;

    // The defined handles in the range; anything outside it that the TPM reports is ignored defensively.
    static HashSet<uint> DefinedInRange(Tpm2 tpm)
    {
        var found = new HashSet<uint>();
        try
        {
            // The count limits how many handles come back, not their values, so handles past the
            // range can appear and are filtered out. Any failure yields an empty set.
            tpm.GetCapability(Cap.Handles, RangeBase, RangeCount, out var data);
            if (data is HandleArray arr)
                foreach (var h in arr.handle)
                    if (InRange(h.handle)) found.Add(h.handle);
        }
        catch (Exception) { /* empty range */ }
        return found;
    }
}
