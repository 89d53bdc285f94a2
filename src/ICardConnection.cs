namespace SoftCardEmulator.Card;

// The virtual reader the card sits in; the reader driver implements it.
public interface ICardConnection
{
    // Takes the current card out and puts this one in, so Windows re-reads the container and certificate.
    void ReplaceCardAndReinsert(GidsCard card);
}
