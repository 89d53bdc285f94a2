using System.Security.Cryptography;
using SoftCardEmulator.Card;
using SoftCardEmulator.Reader;
using Tpm2Lib;

namespace SoftCardEmulator;

// The service's command line: --jit provisions the card from the enrollment server (the user taps), --spike-nv
// checks gate 1 (can this TPM hold a card's NV index at all).
static class Program
{
    // The ATR of a TPM virtual smart card, which Windows maps to its GIDS minidriver.
    static readonly byte[] GidsAtr = Convert.FromHexString("3B8D0180FBA000000397425446590301C8");

    static async Task<int> Main(string[] args)
    {
        string? Value(string flag) => Array.IndexOf(args, flag) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        bool Has(string flag) => args.Contains(flag);
        void Log(string line) => Console.WriteLine(line);

        using var tpm = new Tpm2(new TbsDevice());
        NvPolicyIndex.MayReclaimOnExhaustion = Has("--reclaim-nv");
        var root = Value("--root") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SoftCardEmulator");

        if (Has("--spike-nv")) return SpikeNv(tpm, root, Log) ? 0 : 1;
        if (!Has("--jit"))
        {
            Console.Error.WriteLine("usage: SoftCardEmulator --jit --server URL [--rp RP] [--pin PIN] [--root DIR] [--reclaim-nv] " +
                "[--dev-ignore-cert-errors] [--verbose]\n       SoftCardEmulator --spike-nv [--root DIR]");
            return 1;
        }

        var result = await JitProvisioner.ProvisionAsync(new CardProfileStore(root, tpm, Log), new VirtualReader(Log), GidsAtr,
            new SignAuthorization(), Value("--rp") ?? "localhost", Value("--server") ?? "", Value("--pin") ?? "",
            Has("--dev-ignore-cert-errors"), Log, Has("--verbose"), policy: CardEdgePolicy.Default);
        Log(result.Ok ? $"JIT: OK - card provisioned for '{result.Upn}'." : $"JIT: FAILED - {result.Error}.");
        return result.Ok ? 0 : 1;
    }

    // Gate 1: define the next card NV index, write a digest, read the same digest back, release the index.
    static bool SpikeNv(Tpm2 tpm, string root, Action<string> log)
    {
        uint handle = 0;
        var pass = false;
        try
        {
            handle = NvPolicyIndex.Define(tpm, log);
            var digest = RandomNumberGenerator.GetBytes(32);
            NvPolicyIndex.Write(tpm, handle, digest);
            pass = NvPolicyIndex.TryReadDigest(tpm, handle) is { } read && read.SequenceEqual(digest);
        }
        catch (Exception ex) { log($"card NV: gate 1 failed: {ex.Message}"); }
        if (handle != 0 && !NvPolicyIndex.Undefine(tpm, handle, log))
        {
            NvOrphanLog.Record(root, handle, log);
            pass = false;
        }
        log($"card NV: gate 1 (define, write, read back, release) {(pass ? "PASS" : "FAIL")}");
        return pass;
    }
}
