/*
 * Talks to the enrollment server over HTTP: a GET of "challenge" yields a nonce and an optional RP
 * id, and a POST of "enroll" carries the CSR with the tap's evidence and returns the card and CA
 * certificates. Both calls pass through SendAsync, and the instance owns its HttpClient until
 * disposed.
 */
using System.Net.Http.Json;

namespace SoftCardEmulator.Card;

record ChallengeInfo(byte[] Nonce, string? RpId);

record EnrollResult(byte[] CertDer, byte[] CaCertDer);

sealed class ServerEnrollException(string message) : Exception(message);

// The enrollment server's two calls (SCE-Enroll-CSR.md): a single-use challenge, then the bound CSR for a certificate.
sealed class ServerEnrollClient : IDisposable
{
    readonly HttpClient _http;

    public ServerEnrollClient(string serverUrl, bool devIgnoreCertErrors, Action<string> log)
    {
        var handler = new HttpClientHandler();
        if (devIgnoreCertErrors)
        {
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            log("JIT: WARNING - --dev-ignore-cert-errors: the enrollment server's TLS certificate is NOT checked.");
        }
        _http = new HttpClient(handler) { BaseAddress = new Uri(serverUrl.EndsWith('/') ? serverUrl : serverUrl + "/") };
    }

    public Task<ChallengeInfo> GetChallengeExAsync() => SendAsync<ChallengeInfo>(() => _http.GetAsync("challenge"));

    /// <summary>
    /// Every byte array goes out as a base64 JSON string under its parameter's name.
    /// </summary>
    public Task<EnrollResult> EnrollAsync(byte[] csrDer, byte[] challenge, byte[] credId, byte[] authData, byte[] sig,
        byte[] binding, byte[] bindingPublicKey) =>
        SendAsync<EnrollResult>(() => _http.PostAsJsonAsync("enroll",
            new { csrDer, challenge, credId, authData, sig, binding, bindingPublicKey }));

    // Whatever goes wrong on the wire reaches the user as one readable ServerEnrollException.
    async Task<T> SendAsync<T>(Func<Task<HttpResponseMessage>> send)
    {
        HttpResponseMessage response;
        // The request is started inside the try, so a timeout surfaces as TaskCanceledException
        // and is caught.
        try { response = await send(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new ServerEnrollException($"the enrollment server could not be reached ({ex.Message})"); }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new ServerEnrollException($"the enrollment server refused ({(int)response.StatusCode} {response.ReasonPhrase}): " +
                    await response.Content.ReadAsStringAsync());
            // A literal JSON null body deserializes to null, hence the fallback.
            return await response.Content.ReadFromJsonAsync<T>()
                ?? throw new ServerEnrollException("the enrollment server sent an empty answer");
        }
    }

    public void Dispose() => _http.Dispose();
}
