using System.Collections;
using UnityEngine;

/// <summary>
/// Snapshot of the level's answer slime, taken when the player starts the level: after the delay it
/// has QuestManager render the slime into the tip holders and move on to the bowl
/// (OnPreviewPlayFinish), shows the picture briefly and fades away.
/// </summary>
public class QuestTipSnapshot : MonoBehaviour {

    const float FADE_TIME = 0.2f;
    const float SHOW_TIME = 1.5f;

    public void Show(float delay) {
        gameObject.SetActive(true);
        StopAllCoroutines();
        StartCoroutine(ShowCR(delay));
    }

    public void Hide() {
        StopAllCoroutines();
        gameObject.SetActive(false);
    }

    IEnumerator ShowCR(float delay) {
        CanvasGroup cg = GetComponent<CanvasGroup>();
        cg.alpha = 0;
        yield return new WaitForSeconds(delay);
        // A level left during the delay is not continued.
        if (QuestManager.Instance.state != QuestManager.State.Preview) {
            Hide();
            yield break;
        }
        QuestManager.Instance.OnPreviewPlayFinish();

        yield return GameUtils.FadeInHoldOut(cg, FADE_TIME, SHOW_TIME);
        Hide();
    }
}
