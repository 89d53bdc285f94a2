namespace SoftCardEmulator.Card;

// The GIDS card handed to the reader: the profile's TPM key and certificate, the FIDO gate that unlocks signing,
// and the edge policy its security operations obey.
public sealed class GidsCard
{
    public GidsCard(Action<string> log, CardProfile profile, SignAuthorization signAuth, byte[] atr, bool verbose, CardEdgePolicy? policy)
    {
        Profile = profile;
        SignAuth = signAuth;
        Atr = atr;
        Verbose = verbose;
        Policy = policy ?? CardEdgePolicy.Default;
        log($"card: GIDS card for container {profile.ContainerGuid:D} - {Policy.Describe()}.");
    }

    public CardProfile Profile { get; }
    public SignAuthorization SignAuth { get; }
    public byte[] Atr { get; }
    public bool Verbose { get; }
    public CardEdgePolicy Policy { get; }
}
