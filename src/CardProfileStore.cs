using System.Globalization;
using Tpm2Lib;

namespace SoftCardEmulator.Card;

// The card profiles under one root: `pending-<guid>` while a JIT run provisions, `<upn>` once committed, and
// `active` naming the one in the reader. Each profile's `nv-index` file is what claims its NV index.
public sealed class CardProfileStore
{
    readonly string _root;
    readonly Tpm2 _tpm;
    readonly Action<string> _log;
    CardProfile? _active;

    public CardProfileStore(string root, Tpm2 tpm, Action<string> log)
    {
        _root = root;
        _tpm = tpm;
        _log = log;
        Directory.CreateDirectory(root);
        NvPolicyIndex.ClaimedIndexes = ClaimedIndexes;

        // Indices an earlier run could not release: sweep them, and forget the log only once none of its entries
        // is still defined and unclaimed.
        var orphans = NvOrphanLog.Read(root);
        if (orphans.Count == 0) return;
        var claimed = ClaimedIndexes();
        NvPolicyIndex.SweepOrphans(tpm, claimed, log, dryRun: false);
        var defined = NvPolicyIndex.Enumerate(tpm);
        if (!orphans.Any(h => defined.Contains(h) && !claimed.Contains(h))) NvOrphanLog.Clear(root, log);
    }

    public CardProfile CreatePending() => new(_tpm, _root, Path.Combine(_root, $"pending-{Guid.NewGuid():N}"), _log);

    // Moves the pending profile to <root>/<upn>, replacing that account's earlier card after releasing its index.
    public CardProfile CommitPending(CardProfile profile, string upn)
    {
        var dir = Path.Combine(_root, upn);
        if (Directory.Exists(dir))
        {
            if (IndexIn(dir) is { } old && old != profile.NvIndexHandle && !NvPolicyIndex.Undefine(_tpm, old, _log))
                NvOrphanLog.Record(_root, old, _log);
            Directory.Delete(dir, recursive: true);
        }
        Directory.Move(profile.ProfileDir, dir);
        profile.ProfileDir = dir;
        profile.Committed = true;
        return profile;
    }

    public void SetActive(string upn, CardProfile profile)
    {
        if (_active != profile) _active?.Dispose();
        _active = profile;
        File.WriteAllText(Path.Combine(_root, "active"), upn);
    }

    IReadOnlyCollection<uint> ClaimedIndexes() =>
        Directory.GetDirectories(_root).Select(IndexIn).OfType<uint>().ToHashSet();

    static uint? IndexIn(string profileDir)
    {
        var path = Path.Combine(profileDir, "nv-index");
        return File.Exists(path) && uint.TryParse(File.ReadAllText(path).Trim().Replace("0x", ""), NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out var handle) ? handle : null;
    }
}
