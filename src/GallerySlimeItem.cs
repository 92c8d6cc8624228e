using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One slime cell of a gallery row: its thumbnail, name and price or lock. A tap changes to the slime
/// when it is owned, else opens the gallery's buy or locked panel.
/// </summary>
public class GallerySlimeItem : MonoBehaviour {

    protected SlimeUIElement slime;

    public void Awake() {
        Button button = GetComponent<Button>();
        if (button != null) {
            button.onClick.AddListener(OnClick);
        }
    }

    public void CopyParams(SlimeUIElement slime) {
        this.slime = slime;
        GameUtils.Enable(GetComponent<CanvasGroup>(), true);
        bool owned = slime.IsPurchased;
        GameUtils.DeepChild<RawImage>(gameObject, "Icon").texture = SlimeGallery.Instance.GetSlimeImage(slime.name);
        GameUtils.DeepChild<Text>(gameObject, "Name").text = DisplayName(slime);
        GameUtils.FindDeepChild(gameObject, "Lock").SetActive(!owned && !slime.IsAvailable(Economics.Instance.Credits));
        GameObject price = GameUtils.FindDeepChild(gameObject, "Price");
        price.SetActive(!owned);
        price.GetComponent<Text>().text = Economics.FormatCredit(slime.Cost);
    }

    /// <summary>
    /// Keeps the cell's place in the row (the Create and Awards buttons sit over an empty first
    /// cell) but shows nothing and takes no taps.
    /// </summary>
    public void Hide() {
        slime = null;
        GameUtils.Enable(GetComponent<CanvasGroup>(), false);
    }

    public void OnClick() {
        if (slime == null) return;
        if (slime.IsPurchased) {
            SlimeGallery.Instance.OnBeforeChangeSlime(slime);
        } else if (slime.IsAvailable(Economics.Instance.Credits)) {
            SlimeGallery.Instance.OnAvailableSlimeClick(slime);
        } else {
            SlimeGallery.Instance.OnLockedSlimeClick(slime);
        }
    }

    /// <summary>
    /// A saved user slime's label (typed at creation, or the level name of a won slime) is in its
    /// data, since its file name holds only a uuid; a premade slime's name is its label.
    /// </summary>
    public static string DisplayName(SlimeUIElement slime) {
        return slime.uuid != string.Empty ? SlimeStorage.GetSlimeData(slime.name).displayLabel : slime.name;
    }
}
