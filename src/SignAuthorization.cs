using System.Security.Cryptography;

namespace SoftCardEmulator.Card;

// The FIDO secret that unlocks the card key, held for a short while after a tap so a sign needs no second tap.
public sealed class SignAuthorization
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(60);

    (byte[] Secret, DateTime ExpiresUtc)? _armed;

    // Keeps a COPY: the caller zeroes its own array right after.
    public void Arm(byte[] fidoSecret)
    {
        if (_armed is { } earlier) CryptographicOperations.ZeroMemory(earlier.Secret);
        _armed = ((byte[])fidoSecret.Clone(), DateTime.UtcNow + DefaultTtl);
    }
}
