/*
 * Runs the colorize activity. InitCR switches the slime to a full-screen colorize texture, shows
 * the panel and starts RunAnimation. RunAnimation paints the chosen color into a readable texture
 * wherever a moving finger touches the slime. OnChangeColor, called from the UI, sets the paint
 * color. The shared isActive flag keeps the paint loop alive until OnDone or the Slimer's
 * finalization callback clears it. The loop's finally block then restores the slime settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Lean;
using Com.Renveto.Slime.Utils;


public class ColorizeSlime : MonoBehaviour {

    private Slimer slimer = null;
    private bool isActive = false;
    private GameObject MainPanel = null;
    private Transform ColorSelector = null;
    float startTime;

    /// <summary>
    /// Hue stays in 0..1 as read from the button color, while saturation and value are held as
    /// offsets in -1..1 that RunAnimation adds to each pixel's default HSV.
    /// </summary>
    private float[] paintHSV;
    private bool isRainbow = false;

    void Awake() {
        Transform CanvasGameObject = GameObject.Find("Canvas").transform;
        MainPanel = GameUtils.FindInCanvas("ColorizePanel").gameObject;
        MainPanel.SetActive(false);
        ColorSelector = GameUtils.FindDeepChild(MainPanel, "ColorSelector").transform;

    }

    void Start() {
        slimer = GetComponent<Slimer>();
        slimer.RegisterActivityFinalization(OnFinalize);
    }

    public void Init() {
        StartCoroutine(InitCR());
    }

    IEnumerator InitCR() {
        AppTimer.Instance.Start(TimerSection.paintTime);
        Application.targetFrameRate = 30;

        slimer.SetViewMode(Slimer.SlimeViewMode.FullScreen);
        slimer.EnableSlimeGraphics();
        slimer.ChangeSlime("__colorize");

        slimer.ChangeSlimeColor(slimer.ConvertSlimeTextureHSVToColor(0.63f, -0.8f, 0.0f));


        isActive = true;


        yield return null;

        slimer.DisableMainUI();

        MainPanel.SetActive(true);

        GameUtils.FindDeepChild(MainPanel, "StartPanel").SetActive(true);
        GameUtils.FindDeepChild(MainPanel, "CancelPanel").SetActive(false);

        // Selecting the default button through OnChangeColor sets paintHSV and places the selector
        // before RunAnimation starts reading the paint color.
        OnChangeColor(GameUtils.FindDeepChild(MainPanel, "ColorBtnDefault").GetComponent<Image>());

        slimer.StartCoroutine(RunAnimation());

        startTime = Time.time;
        Slimer.AnalyticsEvent("ColorizeStart");
    }


    /// <summary>
    /// Because isActive is cleared first, the OnFinalize call below only hides the panel and
    /// returns false; the paint loop ends on its next frame.
    /// </summary>
    public void OnDone() {
        FingerPanel.Instance.Hide();

        isActive = false;
        FunDonePanel.Instance.RenderAndShow("colorize");

        Slimer.AnalyticsEvent("ColorizeDone", new Dictionary<string, object>() { { "duration", Time.time - startTime } }, Time.time - startTime);

        OnFinalize();
        return;
    }

    /// <summary>
    /// Always hides the panel, and returns true only for the call that ends an active session, so a
    /// repeat call or one after OnDone returns false.
    /// </summary>
    bool OnFinalize() {
        MainPanel.SetActive(false);

        if(!isActive) return false;

        isActive = false;
        return true;
    }


    /// callback from Unity component
    public void OnChangeColor(Image img) {
        FingerPanel.Instance.Hide();
        paintHSV = GameUtils.GetColorHSV(img.color);
        // Maps saturation and value from 0..1 to -1..1 offsets; for example a saturation of 0.75
        // becomes +0.5 and 0.25 becomes -0.5.
        paintHSV[1] = paintHSV[1] * 2.0f - 1.0f;
        paintHSV[2] = paintHSV[2] * 2.0f - 1.0f;

        isRainbow = img.name == "ColorRainbow";

        ColorSelector.SetParent(img.transform);
        ColorSelector.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

        return;
    }

    IEnumerator RunAnimation() {
        // The slime's physics settings are saved here so the finally block can restore them
        // however the loop ends.
        float origPhysicsSpeed = slimer.physicsSpeed;
        float origRelativeMovementConstraint = slimer.relativeMovementConstraint;
        bool origIsFixedDuringSwipe = slimer.isFixedDuringSwipe;

        CanvasGroup cgrounp = GameUtils.FindDeepChild(MainPanel, "StartPanel").GetComponent<CanvasGroup>();
        cgrounp.alpha = 1f;
        cgrounp.interactable = true;
        bool p = true;
        try {
            FingerPanel.Instance.StirSample(3f);

            Renderer rr = GetComponent<Renderer>();
            // The material is instantiated and given the readable texture from TextureToReadable,
            // scaled to 256x256; all painting writes into that texture.
            Material mm = Material.Instantiate(rr.material);
            mm.name = "GuessMaterial";
            Texture2D tx = GameUtils.TextureToReadable(rr.material.mainTexture);
            tx.name = "__user";
            TextureScaler.scale(tx, 256, 256);
            
            mm.mainTexture = tx;
            rr.material = mm;

            Color[] pixels = tx.GetPixels();

            if(slimer.defaultHSVs.Length != 512 * 512)
            {
                throw new ArgumentException("defaultHSVs array size is not 512x512: " + slimer.defaultHSVs.Length);
            }


            float[][] hsvs = new float[pixels.Length][];

            // Halves the 512x512 table to 256x256 by taking every second column and row; for
            // example i=1, j=3 gives hsvs[259] = defaultHSVs[6 + 1024].
            for(int i = 0; i < 256; i++)
            {
                for(int j = 0; j < 256; j++)
                {
                    hsvs[j + i * 256] = slimer.defaultHSVs[j*2 + i*2 * 512];
                }
            }


            slimer.relativeMovementConstraint = 0.04f;
            slimer.isFixedDuringSwipe = false;
            slimer.physicsSpeed = Mathf.Max(origPhysicsSpeed, 0.38f);

            float paintRadius = 22;

            float alpha = 0.4f;

            while (isActive) {
                LeanFinger finger = null;

                p = true;
                
                // Only the first finger counts, and only while touching the slime; p is cleared so
                // the start panel fades out even when the stroke paints nothing.
                if(LeanTouch.Fingers.Count > 0 && Slimer.IsTouchingSlime(LeanTouch.Fingers[0])) {
                    p = false;
                    finger = LeanTouch.Fingers[0];

                    if(finger.Down) {
                        paintRadius = 10;
                        alpha = 0.15f;
                    } else {
                        // Moves under one pixel per frame paint nothing, so a resting finger does
                        // not keep darkening one spot.
                        if(finger.DeltaScreenPosition.magnitude < 1.0f) {
                            finger = null;
                        }else {
                            // Each moving frame grows the radius by 1% up to 22 and alpha by 5% up
                            // to 0.5; from a fresh touch alpha hits the cap after about 25 frames
                            // (0.15 × 1.05^25 ≈ 0.51).
                            paintRadius = Mathf.Clamp(paintRadius * (1.01f), 10, 22);
                            alpha = Mathf.Clamp(alpha * (1.05f), 0.15f, 0.5f);
                        }
                    }
                }


                if (finger != null) {
                    p = false;

                    float dist = Vector3.Distance(slimer.transform.position, Camera.main.transform.position);
                    var worldpos = finger.GetWorldPosition(dist);


                    Vector3 lp = slimer.transform.InverseTransformPoint(worldpos);
                    // The local touch point is normalized against the mesh bounds and scaled to
                    // pixels; with a 256-wide texture, a point a quarter across gives 255 × 0.25 =
                    // 63.75, rounded to 64.
                    int paintX = Mathf.RoundToInt((tx.width - 1) * (lp.x - slimer.mesh.bounds.min.x) / slimer.mesh.bounds.size.x);
                    int paintY = Mathf.RoundToInt((tx.height - 1) * (lp.y - slimer.mesh.bounds.min.y) / slimer.mesh.bounds.size.y);

                    int radius = (int)paintRadius;
                    int rSquared = radius * radius;




                    int kMax = Mathf.Min(tx.width, paintX + radius + 1);
                    int lMax = Mathf.Min(tx.height, paintY + radius + 1);
                    for(int k = Mathf.Max(0, paintX - radius); k < kMax; ++k) {
                        for(int l = Mathf.Max(0, paintY - radius); l < lMax; ++l) {
                            // value is r² minus the squared distance, negative outside the circle,
                            // so f fades linearly from alpha at the centre to zero at the edge;
                            // with radius 10, alpha 0.4 and offset (6, 0), value is 64 and f is
                            // 0.256.
                            int value = radius * radius - (k - paintX) * (k - paintX) - (l - paintY) * (l - paintY);

                            if(value >= 0) {
                                float f = value <= rSquared ?  alpha * value / rSquared : 0.0f;
                                int iX = k + l * tx.width;

                                float[] hsv = hsvs[iX];

                                // Shifts the pixel's default hue so the texture's default hue
                                // lands on the paint hue, wrapped into 0..1; hue 0.6 with default
                                // 0.63 and paint 0.1 gives 0.07.
                                float newhue = Mathf.Repeat(hsv[0] - slimer.defaultTextureHue + paintHSV[0], 1f);
                                float newsat = Mathf.Clamp01(hsv[1] + paintHSV[1]);
                                float val = Mathf.Clamp01(hsv[2] + paintHSV[2]);
                                pixels[iX] = Color.HSVToRGB(newhue, newsat, val) * f + pixels[iX] * ((1 - f));
                            }
                        }
                    }

                    if(isRainbow) {
                        // Rainbow paint advances the hue by 0.02 per painted frame, wrapping after
                        // 50 frames.
                        paintHSV[0] = (paintHSV[0] + 0.02f) % 1.0f;
                    }

                    tx.SetPixels(pixels);
                    tx.Apply();
                }

                cgrounp.interactable = p;

                // The start panel fades by 0.1 per frame, in while nobody paints and out while
                // someone does, so a full fade takes ten frames; it accepts input only while
                // nobody touches.
                float delta = p ? 0.1f : -0.1f;
                cgrounp.alpha = Mathf.Clamp01(cgrounp.alpha + delta);

                yield return null;
            }


            slimer.overrideTextureHue = false;
            slimer.currentTextureHue = slimer.defaultTextureHue;
        }finally {
            slimer.fingerPressStrength = 2.0f;
            slimer.physicsSpeed = origPhysicsSpeed;
            slimer.relativeMovementConstraint = origRelativeMovementConstraint;
            slimer.isFixedDuringSwipe = origIsFixedDuringSwipe;
            
            cgrounp.alpha = 1f;
            cgrounp.interactable = true;

            GameUtils.FindDeepChild(MainPanel, "StartPanel").SetActive(false);

            slimer.DisableFingers();
        }
    }

}
