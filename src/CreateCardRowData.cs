/// <summary>
/// Row of the creator's expanded selection grid: its cards pick the element when tapped.
/// </summary>
public class CreateCardRowData : CardRowData {
    public CreateCardRowData() {
        this.mode = AlbumCard.Mode.Create;
    }

    /// <summary>
    /// The card's albumRow stays on its gallery album row, which ScrollToAlbumCard looks for.
    /// </summary>
    public override void AddCard(CreateElement card) {
        this.cards.Add(card);
    }
}
