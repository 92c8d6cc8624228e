using System.Collections;
using Lean;
using UnityEngine;

/// <summary>
/// Hint hand (the "Finger" child, with an Animator): after a delay it points at a control or shows
/// how to stir the slime. A finger on the screen ends a stir sample; a new touch ends a point unless
/// it was made persistent. The panel itself stays active so Instance is set at start.
/// </summary>
public class FingerPanel : MonoBehaviour {

    protected static FingerPanel instance;

    public static FingerPanel Instance {
        get { return instance; }
    }

    protected GameObject fingerObject;
    protected Transform target;        // null for a stir sample, shown at the panel's own place
    protected bool persistent;
    protected bool pending = false;    // waiting for the delay or showing
    protected int lastTouchCount;

    protected GameObject Finger {
        get {
            if (fingerObject == null) {
                fingerObject = GameUtils.FindDeepChild(gameObject, "Finger");
            }
            return fingerObject;
        }
    }

    public void Awake() {
        instance = this;
    }

    public void Start() {
        if (!pending) {
            Finger.SetActive(false);
        }
    }

    public void Point(GameObject target, float delay, bool persistent = false) {
        Begin(target.transform, delay, persistent);
    }

    public void StirSample(float delay) {
        Begin(null, delay, false);
    }

    public void Hide() {
        StopAllCoroutines();
        pending = false;
        target = null;
        Finger.SetActive(false);
    }

    protected void Begin(Transform target, float delay, bool persistent) {
        Hide();
        this.target = target;
        this.persistent = persistent;
        lastTouchCount = Touches();
        pending = true;
        StartCoroutine(ShowCR(delay, target == null ? "Stir" : "Point"));
    }

    IEnumerator ShowCR(float delay, string trigger) {
        yield return new WaitForSeconds(delay);
        Finger.SetActive(true);
        Place();
        Animator anim = Finger.GetComponent<Animator>();
        if (anim != null) {
            anim.SetTrigger(trigger);
        }
    }

    public void LateUpdate() {
        if (!pending) return;
        int touches = Touches();
        bool stir = target == null;
        if ((stir && touches > 0) || (!stir && !persistent && touches > lastTouchCount) ||
            (!stir && Finger.activeSelf && !target.gameObject.activeInHierarchy)) {
            Hide();
            return;
        }
        lastTouchCount = touches;
        if (Finger.activeSelf) {
            Place();
        }
    }

    /// <summary>
    /// Fingers still down; a lifted finger stays listed for the frame it goes up.
    /// </summary>
    protected static int Touches() {
        int n = 0;
        foreach (LeanFinger f in LeanTouch.Fingers) {
            if (f.Set) n++;
        }
        return n;
    }

    protected void Place() {
        Finger.transform.position = target != null ? target.position : transform.position;
    }
}
