using UnityEngine;

/// <summary>
/// Album row for FastScroller: shows a CardRowData's cards, in the row's mode, on the AlbumCard
/// children; cards past the row's count are hidden.
/// </summary>
public class CardRowView : MonoBehaviour, IScrollItem {

    public void SetData(object data) {
        CardRowData row = (CardRowData)data;
        gameObject.SetActive(true);
        AlbumCard[] cards = GetComponentsInChildren<AlbumCard>(true);
        for (int i = 0; i < cards.Length; i++) {
            cards[i].gameObject.SetActive(i < row.cards.Count);
            if (i < row.cards.Count) {
                cards[i].Set(row.cards[i], row.Mode);
            }
        }
    }

    public void Hide() {
        gameObject.SetActive(false);
    }
}
