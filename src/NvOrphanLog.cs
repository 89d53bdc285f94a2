using System.Globalization;

namespace SoftCardEmulator.Card;

// CROSS PROCESS, hence a FILE and not an in-memory set: indices that could not be released are recorded
// here so a later sweep can pick them up.
static class NvOrphanLog
{
    /// <summary>
    /// One handle per line, written as 0x plus eight hex digits, e.g. "0x01515003".
    /// </summary>
    const string FileName = "nv-orphans.txt";

    static string PathIn(string root) => Path.Combine(root, FileName);

    // Never throws: failing to record is logged, not fatal.
    public static void Record(string root, uint handle, Action<string> log)
    {
        // Out-of-range handles are never recorded, which matches Read's filter.
        if (!NvPolicyIndex.InRange(handle)) return;
        try
        {
            // Read-then-append keeps a handle recorded at most once per call. An already-listed
            // handle neither rewrites the file nor logs.
            var known = new HashSet<uint>(Read(root));
            if (!known.Add(handle)) return;
            File.AppendAllText(PathIn(root), $"0x{handle:X8}{Environment.NewLine}");
            log($"card NV: index 0x{handle:X8} could not be released now; recorded in {FileName} for a later sweep.");
        }
        catch (Exception ex) { log($"card NV: could not record the stranded index 0x{handle:X8}: {ex.Message}"); }
    }

    // Garbage-tolerant: a hand-edited entry can only cost one comparison, and every parsed entry is still
    // range-checked.
    public static IReadOnlyCollection<uint> Read(string root)
    {
        var handles = new List<uint>();
        try
        {
            var path = PathIn(root);
            if (!File.Exists(path)) return handles;
            foreach (var line in File.ReadAllLines(path))
            {
                var t = line.Trim();
                if (t.Length == 0 || t.StartsWith('#')) continue;
                // The 0x prefix is optional, so both "0x01515003" and "01515003" parse.
                if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
                if (uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) &&
                    NvPolicyIndex.InRange(h)) handles.Add(h);
            }
        }
        catch { /* missing or unreadable -> empty */ }
        // A missing or unreadable file yields an empty list, never an exception.
        return handles;
    }

    // Call only after a sweep has run over the range and every listed index has been accounted for against
    // the TPM -- otherwise an entry whose release FAILED would be silently forgotten.
    public static void Clear(string root, Action<string> log)
    {
        try
        {
            var path = PathIn(root);
            // No file means nothing to reconcile, so nothing is logged.
            if (!File.Exists(path)) return;
            File.Delete(path);
            log($"card NV: cleared {FileName} - the sweep has reconciled the range against the TPM.");
        }
        catch (Exception ex) { log($"card NV: could not clear {FileName}: {ex.Message}"); }
    }
}
