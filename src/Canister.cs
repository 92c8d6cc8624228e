using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Canister graphic with a slime picture in it (the "SlimeImage" RawImage child).
/// </summary>
public class Canister : MonoBehaviour {

    public enum AnimType { PopAndBurst }

    protected Texture2D slimeTexture;

    public Texture2D texture {
        get { return slimeTexture; }
        set {
            slimeTexture = value;
            GameUtils.DeepChild<RawImage>(gameObject, "SlimeImage").texture = value;
        }
    }

    /// <summary>
    /// Fires the Animator trigger named after the animation.
    /// </summary>
    public void Play(AnimType anim) {
        GetComponent<Animator>().SetTrigger(anim.ToString());
    }
}
