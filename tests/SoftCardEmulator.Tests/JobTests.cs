using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SoftCardEmulator.Card;
using SoftCardEmulator.EnrollServer;
using SoftCardEmulator.Reader;
using Tpm2Lib;

namespace SoftCardEmulator.Tests;

// The jobs from their start: the enrollment server stand-in in this process, the built program as its own process.
public sealed class JobTests : IAsyncLifetime
{
    readonly string _dir = Directory.CreateTempSubdirectory("sce-").FullName;
    WebApplication _server = null!;
    string _url = "";

    string Key(string name) => Path.Combine(_dir, name + ".pem");

    public async Task InitializeAsync()
    {
        foreach (var name in new[] { "alice", "bob", "carol", "eve" })
            File.WriteAllText(Key(name), ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportECPrivateKeyPem());
        // eve's key is not registered; carol's certificate gets no UPN.
        _server = EnrollServerApp.Build(["--urls", "http://127.0.0.1:0", "--rp", "localhost", "--cred", $"{Key("alice")}=alice@contoso.test",
            "--cred", $"{Key("bob")}=bob@contoso.test", "--cred", $"{Key("carol")}="]);
        await _server.StartAsync();
        _url = _server.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    async Task<(int Exit, string Output)> Run(string? key, string[] args, string? keyPin = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SoftCardEmulator.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        if (key != null) start.Environment["FIDO_STUB_KEY"] = Key(key);
        if (keyPin != null) start.Environment["FIDO_STUB_PIN"] = keyPin;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output + errors);
    }

    [Fact]
    public async Task Jit_ProvisionsACardForEachAccountInTurn()
    {
        var root = Path.Combine(_dir, "root");
        foreach (var (key, upn) in new[] { ("alice", "alice@contoso.test"), ("bob", "bob@contoso.test") })
        {
            var (exit, output) = await Run(key, ["--jit", "--server", _url, "--root", root]);
            Assert.True(exit == 0, output);
            var cert = File.ReadAllBytes(Path.Combine(root, upn, "card-cert.der"));
            Assert.True(cert.AsSpan().IndexOf(Encoding.UTF8.GetBytes(upn)) >= 0);
            Assert.True(File.Exists(Path.Combine(root, upn, "ca-cert.der")));
            Assert.Contains("digest shape check ON, PSO decipher ALLOWED", output);
            Assert.Contains("inserted (ATR", output);
        }
        Assert.Equal("bob@contoso.test", File.ReadAllText(Path.Combine(root, "active")));
    }

    [Fact]
    public async Task Jit_Failures_ReachTheUser_AndLeaveNoPendingCardOrIndex()
    {
        var root = Path.Combine(_dir, "root");
        string[] jit = ["--jit", "--server", _url, "--root", root];

        var (exit, output) = await Run("alice", [.. jit, "--pin", "0000"], keyPin: "1234");
        Assert.True(exit == 1, output);
        Assert.Contains("enter your security key's PIN", output);

        (exit, output) = await Run("eve", jit);
        Assert.True(exit == 1, output);
        Assert.Contains("unknown credential", output);
        Assert.Matches(@"defined index (0x\w+)[\s\S]*released index \1", output);

        (exit, output) = await Run("carol", jit);
        Assert.True(exit == 1, output);
        Assert.Contains("the issued certificate does not name an account", output);
        Assert.Empty(Directory.GetDirectories(root));

        (exit, output) = await Run("alice", ["--jit", "--root", root]);
        Assert.True(exit == 1, output);
        Assert.Contains("the enrollment server is not configured", output);
    }

    // The test plays the credential provider: it has already made the assertion, bound to its own EnrollBinding.
    [Fact]
    public async Task Jit_WithTheCredentialProvidersAssertion_NeedsNoSecondTap()
    {
        using var http = new HttpClient { BaseAddress = new Uri(_url) };
        var nonce = (await http.GetFromJsonAsync<JsonElement>("challenge")).GetProperty("nonce").GetBytesFromBase64();
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Key("alice")));
        var q = key.ExportParameters(false).Q;
        using var binding = EnrollBinding.Create();
        byte[] authData = [.. SHA256.HashData("localhost"u8), 0x05, 0, 0, 0, 1];
        byte[] signedData = [.. authData, .. binding.ClientDataHash(nonce)];
        var pre = new JitProvisioner.PreAssertion(nonce, SHA256.HashData([0x04, .. q.X!, .. q.Y!]), authData,
            key.SignData(signedData, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence),
            RandomNumberGenerator.GetBytes(32), "localhost", binding);

        var log = new List<string>();
        using var tpm = new Tpm2(new TbsDevice());
        var result = await JitProvisioner.ProvisionAsync(new CardProfileStore(Path.Combine(_dir, "root"), tpm, log.Add),
            new VirtualReader(log.Add), [0x3B], new SignAuthorization(), "localhost", _url, "", false, log.Add, pre: pre);

        Assert.True(result.Ok, string.Join("\n", log));
        Assert.Equal("alice@contoso.test", result.Upn);
        Assert.Contains(log, line => line.Contains("no second tap"));
    }

    [Fact]
    public async Task SpikeNv_PassesGate1()
    {
        var (exit, output) = await Run(null, ["--spike-nv", "--root", _dir]);
        Assert.True(exit == 0, output);
        Assert.Contains("gate 1 (define, write, read back, release) PASS", output);
    }
}
