namespace SoftCardEmulator.Card;

/// <summary>
/// Two guard rails that apply to the card's signing and security operations.
/// </summary>
/// <param name="RequireKnownDigest">
///   SIGN accepts only a block that is tagged as a recognised digest. With it off, the card signs
///   whatever block it is handed.
/// </param>
/// <param name="AllowDecipher">
///   After key agreement, PERFORM SECURITY OPERATION may <b>decipher</b> as well as derive.
/// </param>
public sealed record CardEdgePolicy(bool RequireKnownDigest, bool AllowDecipher)
{
    /// <summary>The default policy: digest shape check on, decipher allowed.</summary>
    public static readonly CardEdgePolicy Default = new(true, true);

    /// <summary>
    /// One line for a banner or log.
    /// </summary>
    public string Describe() =>
        $"digest shape check {(RequireKnownDigest ? "ON" : "OFF")}, PSO decipher {(AllowDecipher ? "ALLOWED" : "REFUSED")}";
}
