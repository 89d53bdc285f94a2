using System;
using Microsoft.Win32;

namespace SoftCardEmulator.Card;

/// <summary>
/// LocalMachine registry values read by the credential provider. <c>FidoGate</c> and
/// <c>FidoRpId</c> arm the FIDO sign gate, <c>FidoServerUrl</c> is an optional explicit server
/// address, and <c>Container</c> / <c>ContainerUpn</c> hint the logon container to use.
/// </summary>
public static class FidoServerBinding
{
    /// <summary>
    /// Values under this LocalMachine key are read by the credential provider. Writing them needs
    /// rights to create keys under LocalMachine.
    /// </summary>
    private const string RegPath = @"SOFTWARE\ValvavanDirectoryFidoLogon\SmartCard";

    /// <summary>
    /// FidoGate is always set to 1. Blank rpId or serverUrl values are skipped, so any value
    /// already stored for them stays in place. Failures propagate here, unlike in
    /// SeedLogonContainer.
    /// </summary>
    public static void SeedRegistry(string rpId, string serverUrl, Action<string> log)
    {
        using var k = Registry.LocalMachine.CreateSubKey(RegPath);
        k!.SetValue("FidoGate", 1, RegistryValueKind.DWord);
        if (!string.IsNullOrWhiteSpace(rpId)) k.SetValue("FidoRpId", rpId, RegistryValueKind.String);
        if (!string.IsNullOrWhiteSpace(serverUrl)) k.SetValue("FidoServerUrl", serverUrl, RegistryValueKind.String);
        log($"JIT: seeded {RegPath} (FidoGate=1, FidoRpId, FidoServerUrl) for the FIDO-armed sign gate.");
    }

    /// <summary>
    /// Writes the profile's container GUID (and, when known, its certificate UPN) under
    /// <see cref="RegPath"/>. Best-effort: a write failure is logged rather than thrown.
    /// </summary>
    public static void SeedLogonContainer(CardProfile profile, Action<string> log)
    {
        try
        {
            // The "D" format is the hyphenated 36-character form without braces, for example
            // 8-4-4-4-12 hex digits.
            var containerText = profile.ContainerGuid.ToString("D");
            var upn = profile.CertUpn;
            using var k = Registry.LocalMachine.CreateSubKey(RegPath);
            k!.SetValue("Container", containerText, RegistryValueKind.String);
            if (!string.IsNullOrWhiteSpace(upn))
                k.SetValue("ContainerUpn", upn, RegistryValueKind.String);
            else
                k.DeleteValue("ContainerUpn", throwOnMissingValue: false);   // no stale UPN from a prior profile/run
            log($@"BIND-SERVER: seeded {RegPath}\Container = {containerText} (CP logon-container hint; bypasses the poisoned base-CSP enumeration in the LogonUI process){(string.IsNullOrWhiteSpace(upn) ? "; no ContainerUpn - this profile's certificate carries no readable UPN SAN, so the CP cannot pre-flight the card's identity." : $", ContainerUpn = {upn}.")}");
        }
        catch (Exception ex)
        {
            // Swallowed on purpose so that seeding the hint never stops the caller.
            log($"BIND-SERVER: WARNING could not seed the Container hint: {ex.Message} - first-login logon may fail with 0x80070520 if the LogonUI base-CSP cache is stale.");
        }
    }
}
