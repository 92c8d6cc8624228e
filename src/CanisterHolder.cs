using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A slime shown in its canister, with an optional "Name" label: gallery buy panels, quest tips,
/// the created slime and the canister choice buttons.
/// </summary>
public class CanisterHolder : MonoBehaviour {

    protected string canisterID;

    public string CanisterID {
        get { return canisterID; }
    }

    /// <summary>
    /// Gallery slimes are shown in the default canister.
    /// </summary>
    public CanisterHolder Set(SlimeUIElement slime) {
        return Set(SlimeGallery.Instance.GetSlimeImage(slime.name), GallerySlimeItem.DisplayName(slime), CreateElementCanister.DEFAULT_CANISTER);
    }

    /// <summary>
    /// The canister's look is the sprite of the canister element with that id, or of the default
    /// one when the id is empty or unknown.
    /// </summary>
    public CanisterHolder Set(Texture2D icon, string name, string canisterID) {
        this.canisterID = canisterID;
        Canister canister = GetComponentInChildren<Canister>(true);
        canister.texture = icon;

        CreateElementCanister can = string.IsNullOrEmpty(canisterID) ? null : CreateData.Instance.GetCanisterById(canisterID);
        if (can == null) {
            can = CreateData.Instance.GetCanisterById(CreateElementCanister.DEFAULT_CANISTER);
        }
        if (can != null) {
            canister.GetComponent<Image>().sprite = can.buttonImage;
        }

        GameObject label = GameUtils.FindDeepChild(gameObject, "Name");
        if (label != null) {
            label.GetComponent<Text>().text = name;
        }
        return this;
    }

    public void Play(Canister.AnimType anim) {
        GetComponentInChildren<Canister>(true).Play(anim);
    }
}
