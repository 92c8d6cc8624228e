using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Added at run time to a stir Slider: the slider eases toward the last value set, closing a share of
/// the gap each frame. Reset can split the bar into sections, marked by the "Sections" child's
/// children.
/// </summary>
public class SliderEaser : MonoBehaviour {

    const float EASE = 0.25f;          // share of the gap closed per frame
    const float MIN_STEP = 0.002f;     // so the value lands instead of creeping

    protected Slider slider;
    protected float target = 0;

    public SliderEaser Init() {
        slider = GetComponent<Slider>();
        return this;
    }

    /// <summary>
    /// Back to empty at once. dividers markers split the bar into dividers + 1 equal sections.
    /// </summary>
    public void Reset(int dividers = 0) {
        target = 0;
        slider.value = 0;
        GameObject sections = GameUtils.FindDeepChild(gameObject, "Sections");
        if (sections == null) return;
        for (int i = 0; i < sections.transform.childCount; i++) {
            Transform marker = sections.transform.GetChild(i);
            marker.gameObject.SetActive(i < dividers);
            RectTransform rt = marker as RectTransform;
            if (i < dividers && rt != null) {
                float x = (i + 1f) / (dividers + 1f);
                rt.anchorMin = new Vector2(x, rt.anchorMin.y);
                rt.anchorMax = new Vector2(x, rt.anchorMax.y);
                rt.anchoredPosition = new Vector2(0, rt.anchoredPosition.y);
            }
        }
    }

    public void Set(float value, bool immediate = false) {
        target = Mathf.Clamp01(value);
        if (immediate) {
            slider.value = target;
        }
    }

    /// <summary>
    /// A section is done: the bar jumps to where it was heading and the slider's Animator pops.
    /// </summary>
    public void Pop() {
        slider.value = target;
        Trigger("Pop");
    }

    public void Finish() {
        target = 1;
        Trigger("Finish");
    }

    public void Update() {
        if (slider == null || slider.value == target) return;
        float gap = target - slider.value;
        slider.value = Mathf.MoveTowards(slider.value, target, Mathf.Max(Mathf.Abs(gap) * EASE, MIN_STEP));
    }

    protected void Trigger(string name) {
        Animator anim = GetComponent<Animator>();
        if (anim != null) {
            anim.SetTrigger(name);
        }
    }
}
