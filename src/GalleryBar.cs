/*
 * Drives the gallery's tab bar: ChangeGroup sets each toggle's Animator isOn flag to match the
 * chosen group, and SetHighlightPos slides the highlight along the bar.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using fentetro.analytics;

public class GalleryBar : MonoBehaviour
{
    protected static GalleryBar instance;

    public static GalleryBar Instance => instance;

    private RectTransform Highlight;
    private Toggle[] toggles;

    public void Awake()
    {
        instance = this;
        Highlight = GameUtils.DeepChild<RectTransform>(transform, "Highlight");
        toggles = GetComponentsInChildren<Toggle>();
    }

    public void ChangeGroup(SlimeGallery.Group group)
    {
        // Skipped while inactive, so the toggles keep their previous animator state.
        if (gameObject.activeInHierarchy)
        {
            foreach (Toggle toggle in toggles)
            {
                bool on = (SlimeGallery.Instance.GetGroupFromToggleName(toggle.name) == group);
                toggle.GetComponent<Animator>().SetBool("isOn", on);

            }
        }
    }

    public void SetHighlightPos(float normalizedPos)
    {
        // The highlight can travel the bar's width less its own; a 400-wide bar with a 100-wide
        // highlight at 0.5 gives x = 150.
        float balanceWidth = GetComponent<RectTransform>().rect.width - Highlight.rect.width;
        Vector2 pos = Highlight.anchoredPosition;
        pos.x = normalizedPos * balanceWidth;
        Highlight.anchoredPosition = pos;
    }

    IEnumerator SetHighlight(Transform target)
    {
        float t = Time.time;
        Vector3 start = Highlight.position;
        // Elapsed seconds serve as the lerp factor, so the move takes one second, and the line
        // after the loop snaps to the exact target.
        while (Time.time - t < 1)
        {
            Highlight.position = Vector3.Lerp(start, target.position, Time.time - t);
            yield return null;
        }
        Highlight.position = target.position;
    }
}
