using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Card showing one CreateElement, or a coin prize: in the gallery album, in the creator's expanded
/// grid (Create mode, where a tap picks the element) and as a gacha prize. Locked and new states
/// follow the element, redrawn when its dirty code changes.
/// </summary>
public class AlbumCard : MonoBehaviour {

    public enum Mode { Album, Create }

    const float ZOOM_SCALE = 1.6f;
    const float ZOOM_TIME = 0.15f;

    protected CreateElement element;
    protected int coins;
    protected Mode mode = Mode.Album;
    protected int dirtyCode;
    protected bool zoomEnabled = true;
    protected bool zoomed = false;

    public CreateElement Element {
        get { return element; }
    }

    /// <summary>
    /// Zero unless the card shows a coin prize.
    /// </summary>
    public int Coins {
        get { return coins; }
    }

    public void Awake() {
        Button button = GetComponent<Button>();
        if (button != null) {
            button.onClick.AddListener(OnClick);
        }
    }

    public void DisableZoom() {
        zoomEnabled = false;
    }

    public void Set(CreateElement element, Mode mode = Mode.Album) {
        this.element = element;
        this.mode = mode;
        coins = 0;
        dirtyCode = element.GetDirtyCode();
        Unzoom();
        Show();
    }

    public void SetCoins(int coins) {
        element = null;
        this.coins = coins;
        Unzoom();
        Show();
    }

    public void OnClick() {
        if (element == null) return;
        if (mode == Mode.Create) {
            // As the maker hides its buttons, an album-locked element can't be picked in the Gacha economy.
            if (Economics.EconomicsMode == Economics.Mode.Gacha && element.IsLockedInAlbum) return;
            switch (element.Type) {
                case CreateElement.ElemType.proto:
                    SlimeCreator.Instance.OnCreateProto(element);
                    break;
                case CreateElement.ElemType.color:
                    SlimeCreator.Instance.OnCreateColor(element);
                    break;
                case CreateElement.ElemType.child:
                    SlimeCreator.Instance.OnCreateChildren(element);
                    break;
            }
        } else if (zoomEnabled) {
            zoomed = !zoomed;
            StopAllCoroutines();
            StartCoroutine(ZoomCR(zoomed ? ZOOM_SCALE : 1f));
        }
    }

    public void Update() {
        if (element == null) return;
        if (element.IsDirty(dirtyCode)) {
            dirtyCode = element.GetDirtyCode();
            Show();
        }
        // Read only here: the getter is true once, for the first card to show a freshly won element.
        if (mode == Mode.Album && element.IsFirstTimeVisible) {
            Animator anim = GetComponent<Animator>();
            if (anim != null) {
                anim.SetTrigger("New");
            }
        }
    }

    protected void Show() {
        bool isColor = element is CreateElementColor;
        Child("Image").SetActive(element != null && !isColor);
        Child("Color").SetActive(isColor);
        Child("Coins").SetActive(element == null);
        Child("Locked").SetActive(element != null && element.IsLockedInAlbum);
        Child("New").SetActive(element != null && element.IsNew);
        Text label = Child("Label").GetComponent<Text>();
        if (element == null) {
            label.text = Economics.FormatCredit(coins);
            return;
        }
        if (isColor) {
            Child("Color").GetComponent<Image>().color = ((CreateElementColor)element).buttonColor;
        } else {
            Child("Image").GetComponent<Image>().sprite = element.buttonImage;
        }
        label.text = GameUtils.ClearNewlines(element.buttonLabel);
    }

    protected GameObject Child(string name) {
        return GameUtils.FindDeepChild(gameObject, name);
    }

    protected void Unzoom() {
        zoomed = false;
        StopAllCoroutines();
        transform.localScale = Vector3.one;
    }

    IEnumerator ZoomCR(float scale) {
        Vector3 from = transform.localScale;
        for (float t = 0; t < ZOOM_TIME; t += Time.deltaTime) {
            transform.localScale = Vector3.Lerp(from, Vector3.one * scale, t / ZOOM_TIME);
            yield return null;
        }
        transform.localScale = Vector3.one * scale;
    }
}
