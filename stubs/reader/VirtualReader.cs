// STAND-IN for the virtual smart-card reader driver: holds the inserted card and logs its removal and reinsertion,
// where the driver would raise the card-change events Windows reacts to.
using SoftCardEmulator.Card;

namespace SoftCardEmulator.Reader;

public sealed class VirtualReader(Action<string> log) : ICardConnection
{
    GidsCard? _card;

    public void ReplaceCardAndReinsert(GidsCard card)
    {
        if (_card != null) log($"reader: card for container {_card.Profile.ContainerGuid:D} removed.");
        _card = card;
        log($"reader: card for container {card.Profile.ContainerGuid:D} inserted (ATR {Convert.ToHexString(card.Atr)}).");
    }
}
