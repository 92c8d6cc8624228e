using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Finger painting (ColorizeSlime) in the scene of example/, driven by the program's actions.</summary>
public class PaintTests : EngineTest
{
    readonly List<string> exceptions = new List<string>();

    // A returning player on the fun screen (reached through the given actions), painting started.
    void Start(params string[] before)
    {
        PlayerPrefs.SetInt("OnboardState", 2);
        Application.logMessageReceived += (c, s, t) => { if (t == LogType.Exception) exceptions.Add(c); };
        Scene.Boot();
        foreach (string action in before) Run(action);
        Run("call ColorizeSlime.Init");
        Run("frames 2");
    }

    static void Run(string action)
    {
        Assert.DoesNotContain("error", Actions.Run(action));
    }

    static GameObject Find(string name)
    {
        return Actions.FindOrNull(name);
    }

    static Texture2D Tex()
    {
        return (Texture2D)Slimer.Instance.GetComponent<Renderer>().sharedMaterial.mainTexture;
    }

    // The finger put down (or moved) over texel (u, v) of the slime's 256x256 texture.
    static void Touch(float u, float v)
    {
        Slimer s = Slimer.Instance;
        Bounds b = s.mesh.bounds;
        Vector3 local = new Vector3(b.min.x + u * b.size.x / 255f, b.min.y + v * b.size.y / 255f, 0);
        Vector3 p = Camera.main.WorldToScreenPoint(s.transform.TransformPoint(local));
        Run(string.Format(CultureInfo.InvariantCulture, "touch {0} {1}", p.x, p.y));
    }

    static float[] Hsv(Color c)
    {
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        return new[] { h, s, v };
    }

    static void SameHue(float expected, Color c)
    {
        float d = Mathf.Abs(Hsv(c)[0] - expected);
        Assert.True(Mathf.Min(d, 1 - d) < 0.004f, "hue " + Hsv(c)[0] + " is not " + expected);
    }

    [Fact]
    public void InitAndAStrokePaintTheChosenColourUnderTheFingerOnly()
    {
        Start();
        Assert.True(Find("ColorizePanel").activeSelf);
        Assert.False(Find("MainUIPanel").activeSelf);
        Assert.Equal("ColorBtnDefault", Find("ColorSelector").transform.parent.name);
        Assert.Equal(256, Tex().width);
        Color[] before = Tex().GetPixels();

        Run("call ColorizeSlime.OnChangeColor ColorBtnBlue");
        Assert.Equal("ColorBtnBlue", Find("ColorSelector").transform.parent.name);
        var start = Find("StartPanel").GetComponent<CanvasGroup>();
        for (int u = 60; u <= 200; u += 5) Touch(u, 100);
        Assert.Equal(0f, start.alpha);
        Assert.False(start.interactable);
        Run("release");
        Run("frames 10");
        Assert.Equal(1f, start.alpha, 3);
        Assert.True(start.interactable);

        string file = Path.Combine(SaveDir, "slime.png");
        Run("png Slime " + file);
        var png = new Texture2D(2, 2);
        Assert.True(png.LoadImage(File.ReadAllBytes(file)));
        Color[] after = png.GetPixels();
        float blue = Hsv(Find("ColorBtnBlue").GetComponent<Image>().color)[0];
        for (int v = 0; v < 256; v++) {
            for (int u = 0; u < 256; u++) {
                Color c = after[u + v * 256];
                float du = Mathf.Max(0, Mathf.Max(60 - u, u - 200)), d2 = du * du + (v - 100) * (v - 100);
                if (d2 > 22 * 22) {
                    Assert.True(Mathf.Abs(c.r - before[u + v * 256].r) + Mathf.Abs(c.b - before[u + v * 256].b) < 0.01f, "changed at " + u + "," + v);
                } else if (v == 100 && u >= 60 && u <= 200) {
                    SameHue(blue, c);
                    Assert.True(Hsv(c)[1] > 0.15f);
                }
            }
        }
        Assert.Empty(exceptions);
    }

    [Fact]
    public void RainbowWalksTheHueAsItPaintsAndBetweenStrokes()
    {
        Start();
        Run("call ColorizeSlime.OnChangeColor ColorRainbow");
        // Centres 40 texels apart: each keeps the hue of the frame that painted it.
        Touch(60, 180);
        Touch(100, 180);
        Touch(140, 180);
        Run("release");
        Touch(60, 230);
        Run("release");
        Color[] px = Tex().GetPixels();
        SameHue(0f, px[60 + 180 * 256]);
        SameHue(0.02f, px[100 + 180 * 256]);
        SameHue(0.04f, px[140 + 180 * 256]);
        SameHue(0.06f, px[60 + 230 * 256]);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void OnDoneShowsTheDonePanelWithThePaintedSlimeAndStopsPainting()
    {
        Start("call Slimer.ShowSlimeSelection", "call SlimeGallery.OnBeforeChangeSlime \"Ocean Blue\"", "frames 30");
        Run("call ColorizeSlime.OnChangeColor ColorBtnRed");
        Touch(128, 128);
        Touch(140, 128);
        Run("release");
        int done = Slimer.GetEventCount("ColorizeDone");
        Run("call ColorizeSlime.OnDone");
        Assert.Equal(done + 1, Slimer.GetEventCount("ColorizeDone"));
        Assert.False(Find("ColorizePanel").activeSelf);
        Assert.False(Find("StartPanel").activeSelf);
        GameObject panel = Find("FunDonePanel");
        Assert.True(panel.activeSelf);
        Assert.True(Find("colorize").activeSelf);
        var icon = (Texture2D)Find("SlimeImage").GetComponent<RawImage>().texture;
        Assert.Equal(512, icon.width);
        SameHue(Hsv(Find("ColorBtnRed").GetComponent<Image>().color)[0], icon.GetPixel(257, 257));

        Color[] before = Tex().GetPixels();
        Touch(60, 60);
        Touch(80, 60);
        Run("release");
        Assert.Equal(before, Tex().GetPixels());
        Run("frames 120");
        Assert.False(panel.activeSelf);
        // Back on the main screen it was started from, with the player's own slime.
        Assert.Equal((true, false, AppState.Fun, "Ocean Blue"), (Find("MainUIPanel").activeSelf, Find("SlimeSelectPanel").activeSelf, Slimer.Instance.GetAppState(), Slimer.Instance.slimeName));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LeavingThroughSlimerFinalizationHidesThePanelAndEndsTheLoop()
    {
        Start();
        Touch(128, 128);
        Touch(140, 128);
        Run("call Slimer.OnChangeSlime \"Mint Magic\" gallery true");
        Run("frames 6");
        Run("release");
        Assert.Equal("Mint Magic", Slimer.Instance.slimeName);
        Assert.False(Find("ColorizePanel").activeSelf);
        Assert.False(Find("StartPanel").activeSelf);
        Assert.True(Find("MainUIPanel").activeSelf);
        Assert.Empty(exceptions);
    }

    // Changed texels of the centre row of a fresh disc at (u, v): their half-width and the paint's
    // strength at the centre (white blended with a paint of full value keeps value 1, so the
    // saturation there is the strength times the paint's saturation).
    static (int, float) Disc(Color[] before, int u, int v, float paintSat)
    {
        Color[] px = Tex().GetPixels();
        int half = 0;
        while (u + half + 1 < 256 && px[u + half + 1 + v * 256] != before[u + half + 1 + v * 256]) half++;
        return (half, Hsv(px[u + v * 256])[1] / paintSat);
    }

    [Fact]
    public void BrushGrowsWhileTheFingerMovesAndAStillFingerPaintsNothing()
    {
        Start();
        Run("call ColorizeSlime.OnChangeColor ColorBtnBlue");
        // The slime's own texture is white: the paint's saturation is the button's moved from 0..1 to -1..1.
        float sat = Hsv(Find("ColorBtnBlue").GetComponent<Image>().color)[1] * 2 - 1;
        Color[] blank = Tex().GetPixels();

        // A new touch: radius 10 (9 texels each side changed), strength 0.15.
        Touch(80, 40);
        var (half, strength) = Disc(blank, 80, 40, sat);
        Assert.Equal(9, half);
        Assert.Equal(0.15f, strength, 3);

        // Held still, or moved under a screen pixel (0.1 texel): nothing painted, and the brush does not grow.
        Color[] held = Tex().GetPixels();
        Run("frames 5");
        Touch(80, 40);
        Touch(80.1f, 40);
        Assert.Equal(held, Tex().GetPixels());

        // Each moving frame: radius +1%, strength +5%. The 10th: radius 11, strength 0.15 * 1.05^10.
        for (int i = 0; i < 9; i++) Touch(80 + i % 2 * 2, 128);
        Touch(170, 40);
        (half, strength) = Disc(blank, 170, 40, sat);
        Assert.Equal(10, half);
        Assert.Equal(0.15f * Mathf.Pow(1.05f, 10), strength, 3);

        // Capped at radius 22 (reached after about 80 frames) and strength 0.5 (after about 25).
        for (int i = 0; i < 80; i++) Touch(80 + i % 2 * 2, 128);
        Touch(170, 200);
        (half, strength) = Disc(blank, 170, 200, sat);
        Assert.Equal(21, half);
        Assert.Equal(0.5f, strength, 3);
        Assert.Empty(exceptions);
    }
}
