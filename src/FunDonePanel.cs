using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shown when a fun-area activity ends: a picture of the finished slime and the activity's title,
/// faded in, held, then faded out, back to the screen it was started from. Starts active so Awake sets Instance,
/// then hides itself.
/// </summary>
public class FunDonePanel : MonoBehaviour {

    const float FADE_TIME = 0.3f;
    const float SHOW_TIME = 3f;

    protected static FunDonePanel instance;

    public static FunDonePanel Instance {
        get { return instance; }
    }

    public void Awake() {
        instance = this;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Of the "Titles" children, only the one named after the activity (e.g. "colorize") shows.
    /// </summary>
    public void RenderAndShow(string activity) {
        Texture2D icon = Slimer.Instance.RenderSlimeIcon(512);
        gameObject.SetActive(true);
        GameUtils.DeepChild<RawImage>(gameObject, "SlimeImage").texture = icon;
        GameObject titles = GameUtils.FindDeepChild(gameObject, "Titles");
        if (titles != null) {
            foreach (Transform title in titles.transform) {
                title.gameObject.SetActive(title.name == activity);
            }
        }
        StopAllCoroutines();
        StartCoroutine(ShowCR());
    }

    IEnumerator ShowCR() {
        yield return GameUtils.FadeInHoldOut(GetComponent<CanvasGroup>(), FADE_TIME, SHOW_TIME);
        gameObject.SetActive(false);
        // The activity hid the main UI but set no state of its own: the player goes back to the screen of the current state.
        Slimer.Instance.ReturnToState(Slimer.Instance.GetAppState());
    }
}
