using System;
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
    /// The human name inside a user or friend slime's file name, else the name itself.
    /// </summary>
    public static string DisplayName(SlimeUIElement slime) {
        Byte[] uuidBytes;
        string humanName, creatorName, sku;
        bool isFriend, isAd;
        if (SlimeUIElement.ParseName(slime.name, out uuidBytes, out humanName, out isFriend, out isAd, out creatorName, out sku) && !string.IsNullOrEmpty(humanName)) {
            return humanName;
        }
        return slime.name;
    }
}
