using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SoftCardEmulator.Card;
using Tpm2Lib;

// NvPolicyIndex's settings are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftCardEmulator.Tests;

// The NV and policy rules the jobs rest on.
public sealed class RuleTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("sce-").FullName;
    readonly List<string> _log = [];
    readonly Tpm2 _tpm = new(new TbsDevice());

    public void Dispose()
    {
        NvPolicyIndex.ClaimedIndexes = null;
        NvPolicyIndex.MayReclaimOnExhaustion = false;
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Define_TakesTheNextFreeSlot_RefusesAFullRange_ReclaimsOnlyWhenAllowed()
    {
        var first = NvPolicyIndex.Define(_tpm, _log.Add);
        var second = NvPolicyIndex.Define(_tpm, _log.Add);
        NvPolicyIndex.Define(_tpm, _log.Add);
        NvPolicyIndex.Undefine(_tpm, second, _log.Add);
        Assert.Equal((NvPolicyIndex.RangeBase, NvPolicyIndex.RangeBase + 1), (first, NvPolicyIndex.Define(_tpm, _log.Add)));

        while (NvPolicyIndex.Enumerate(_tpm).Count < NvPolicyIndex.RangeCount) NvPolicyIndex.Define(_tpm, _log.Add);
        NvPolicyIndex.ClaimedIndexes = () => NvPolicyIndex.Enumerate(_tpm).Where(h => h != second).ToList();
        Assert.Throws<InvalidOperationException>(() => NvPolicyIndex.Define(_tpm, _log.Add));
        NvPolicyIndex.MayReclaimOnExhaustion = true;
        Assert.Equal(second, NvPolicyIndex.Define(_tpm, _log.Add));
    }

    [Fact]
    public void StoreStart_ReleasesALoggedUnclaimedIndex_AndClearsTheLog()
    {
        var claimed = NvPolicyIndex.Define(_tpm, _log.Add);
        var orphan = NvPolicyIndex.Define(_tpm, _log.Add);
        Directory.CreateDirectory(Path.Combine(_root, "alice@contoso.test"));
        File.WriteAllText(Path.Combine(_root, "alice@contoso.test", "nv-index"), $"0x{claimed:X8}");
        NvOrphanLog.Record(_root, orphan, _log.Add);

        _ = new CardProfileStore(_root, _tpm, _log.Add);

        Assert.Equal(new[] { claimed }, NvPolicyIndex.Enumerate(_tpm));
        Assert.Empty(NvOrphanLog.Read(_root));
    }

    [Fact]
    public void OrphanLog_Dedups_AndSkipsOutOfRangeAndGarbage()
    {
        var handle = NvPolicyIndex.RangeBase + 5;
        NvOrphanLog.Record(_root, handle, _log.Add);
        NvOrphanLog.Record(_root, handle, _log.Add);
        NvOrphanLog.Record(_root, NvPolicyIndex.RangeBase - 1, _log.Add);
        File.AppendAllText(Path.Combine(_root, "nv-orphans.txt"), "# by hand\nnot-a-handle\n0x01600000\n01515007\n");

        Assert.Equal(new[] { handle, NvPolicyIndex.RangeBase + 7 }, NvOrphanLog.Read(_root));
    }

    [Fact]
    public void Sign_VerifiesUnderTheCardKey_OnlyWithTheRightFidoSecret()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        using var profile = new CardProfileStore(_root, _tpm, _log.Add).CreatePending();
        profile.Provision(secret, _log.Add);

        // LoadSigningRequest checks the CSR's signature under the public key it carries: CreatePublicRsa's.
        CertificateRequest.LoadSigningRequest(FidoServerEnroll.BuildCardCsr(profile, secret), HashAlgorithmName.SHA256);
        Assert.Throws<TpmException>(() => profile.Sign(new byte[51], RandomNumberGenerator.GetBytes(32)));
    }

    [Fact]
    public void SecretChecked_RefusesAWrongEpochName()
    {
        byte[] auth = [1, 2, 3];
        var template = new TpmPublic(TpmAlgId.Sha256, ObjectAttr.Decrypt | ObjectAttr.UserWithAuth, [],
            new RsaParms(new SymDefObject(TpmAlgId.Null, 0, TpmAlgId.Null), new NullAsymScheme(), 2048, 0), new Tpm2bPublicKeyRsa(auth));
        var epoch = _tpm.CreatePrimary(TpmHandle.RhOwner, new SensitiveCreate(auth, []), template, [], [], out var epochPublic, out _, out _, out _);

        Assert.Equal(PolicyDigest.Secret(epochPublic.GetName()), PolicyDigest.SecretChecked(_tpm, epoch, epochPublic.GetName(), auth));
        Assert.Throws<CryptographicException>(() => PolicyDigest.SecretChecked(_tpm, epoch, template.GetName(), auth));
    }
}
