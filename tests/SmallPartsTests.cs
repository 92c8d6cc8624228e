/*
 * Checks small scene components after a full boot: sound and music playback, the hint toast, the
 * debug panel, the credit counter, the exit panel, event calls and position copying. It also
 * checks drag routing, the quest list layout, the gallery bar, StringInList, deco saving and the
 * cross-promotion tile. Boot stores each log message as its type, a colon and its text, so tests
 * can assert on exact warning and error lines. The tile test runs a local HTTP server on a free
 * loopback port and holds video replies behind an event to control when downloads finish.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Xunit;

/// <summary>Issue 10: sounds, toast, debug panel, credit counter, exit, drag routing, helpers, the cross-promotion tile.</summary>
public class SmallPartsTests : EngineTest
{
    readonly List<string> log = new List<string>();

    void Boot()
    {
        // Attached before the boot, so warnings logged during startup are kept too.
        Application.logMessageReceived += (c, s, t) => log.Add(t + ": " + c);
        Scene.Boot();
    }

    static void Run(params string[] lines) { foreach (string l in lines) Assert.Equal(string.Empty, Actions.Run(l)); }
    static GameObject Find(string name) { return Actions.FindOrNull(name); }
    static string TextOf(string name) { return Find(name).GetComponent<Text>().text; }

    [Fact]
    public void AudioManagerPlaysOnIdleSourcesKeepsSourceDataAndMusicFades()
    {
        Boot();
        AudioSource[] sources = Find("AudioManager").GetComponents<AudioSource>();
        // Asking for an unknown clip only logs a warning and takes up no source.
        Run("call AudioManager.PlayBtnClick", "call AudioManager.PlayElementSelect", "call AudioManager.Play Nope");
        Assert.Equal(new[] { "BtnClick", "ElemSelect" }, sources.Where(s => s.isPlaying).Select(s => s.clip.name));
        Assert.Contains("Warning: Missing audio clip name: Nope", log);
        // Seven more Reward plays: six find idle sources and fill all 8, and the seventh finds
        // none and logs a single warning.
        for (int i = 0; i < 7; i++) Run("call AudioManager.Play Reward");
        Assert.Equal(8, sources.Count(s => s.isPlaying));
        Assert.Single(log, "Warning: No available sources to play audio clip: Reward");
        Host.Frames(30);
        // After 30 frames every short clip has ended, so all sources are idle again.
        Assert.DoesNotContain(sources, s => s.isPlaying);

        new GameObject("AudioManager2").AddComponent<AudioManager>();
        Assert.Contains(log, l => l.Contains("Duplicate AudioSrc Objects"));
        // The first manager is removed, and the new one is built inactive so its clip list can be
        // set before it wakes. Activating it then reports the repeated name.
        Object.DestroyImmediate(Find("AudioManager"));
        var dup = new GameObject("AudioManager3");
        dup.SetActive(false);
        AudioClip clip = AudioClip.Create("x", 100, 1, 100, false);
        dup.AddComponent<AudioManager>().clips = new List<ManagedAudioClip> { new ManagedAudioClip { name = "x", clip = clip }, new ManagedAudioClip { name = "x", clip = clip } };
        dup.SetActive(true);
        Assert.Contains(log, l => l.Contains("Duplicate clip name: x"));

        var src = Find("AudioSlimeMove").GetComponent<AudioSource>();
        src.clip = Resources.Load<AudioClip>("Audio/slime_stop");
        src.pitch = 1.5f;
        src.volume = 0.4f;
        // AudioSourceData captures the clip name, pitch and volume, and Apply writes them onto
        // another source.
        var data = new AudioSourceData(src);
        var other = new GameObject("Other").AddComponent<AudioSource>();
        data.Apply(other);
        Assert.Equal(("slime_stop", 1.5f, 0.4f), (other.clip.name, other.pitch, other.volume));
        // An unknown clip name clears the target's clip and logs an error instead of keeping the
        // old clip.
        data.clipName = "gone";
        data.Apply(other);
        Assert.Null(other.clip);
        Assert.Contains("Error: Missing AudioClip: gone", log);

        AudioSource music = Find("MusicManager").GetComponent<AudioSource>();
        // Right after the call, the track plays at a low volume. Fifteen frames later, half a
        // second at the 30 frames per second the debug test reads, it is at full volume.
        Run("call MusicManager.FadeTo quest-game 0 0.5");
        Assert.True(music.isPlaying);
        Assert.InRange(music.volume, 0.01f, 0.2f);
        Host.Frames(15);
        Assert.Equal(1f, music.volume);
        // An empty track name fades the music out and stops it.
        Run("call MusicManager.FadeTo \"\" 0 0.5");
        Host.Frames(15);
        Assert.False(music.isPlaying);
    }

    [Fact]
    public void HintToastPopsThenHidesAndANewMessageRestartsIt()
    {
        Boot();
        Run("call HintPanel.Show short");
        Transform box = Find("HintPanel").transform.Find("Cansas/Image");
        Assert.Equal(ContentSizeFitter.FitMode.PreferredSize, box.GetComponent<ContentSizeFitter>().horizontalFit);
        // The box reaches full scale by 29 frames and is shrinking, between half and full size, 10
        // frames later.
        Host.Frames(29);
        Assert.Equal(1f, box.localScale.x, 3);
        Host.Frames(10);
        Assert.InRange(box.localScale.x, 0.51f, 0.99f);
        // A longer message switches the box to a fixed width of 500 with an unconstrained fit.
        // Showing it again must not add a second canvas.
        Run("call HintPanel.Show \"A longer message than seventeen\"");
        Assert.Single(Find("HintPanel").GetComponentsInChildren<Canvas>(true));
        Assert.Equal(500f, ((RectTransform)box).sizeDelta.x);
        Assert.Equal(ContentSizeFitter.FitMode.Unconstrained, box.GetComponent<ContentSizeFitter>().horizontalFit);
        // The new message restarts the timer: the box is still shown 40 frames on and hidden by
        // 50.
        Host.Frames(40);
        Assert.True(box.gameObject.activeSelf);
        Assert.Equal("A longer message than seventeen", box.GetComponentInChildren<Text>().text);
        Host.Frames(10);
        Assert.False(box.gameObject.activeSelf);
    }

    [Fact]
    public void DebugPanelAlertsStatsLogUnlockAndSkip()
    {
        Boot();
        DebugPanel.ShowDevAlert("one");
        DebugPanel.ShowDevAlert("two");
        // Alerts are joined with commas after an ALERT prefix.
        Assert.Matches("^ALERT: .*one, two$", TextOf("Text"));
        Assert.False(Find("DebugInfoPanel").activeSelf);
        Run("call DebugPanel.Open");
        Host.Frames(16);
        // After 16 frames the labels are filled in: frame rate to two decimal places, memory in MB
        // and elapsed minutes and seconds.
        Assert.Equal("FPS: 30.00", TextOf("FPSLabel"));
        Assert.Matches(@"^MB: \d+\.\d\d$", TextOf("MEMLabel"));
        Assert.Matches(@"^Time: 0:\d\d$", TextOf("TimeLabel"));
        Run("call DebugPanel.ToggleLog");
        Assert.True(Find("LogPanel").activeSelf);
        Assert.Contains(CreateData.Instance.elements, e => e.IsLockedInAlbum);
        Run("call DebugPanel.UnlockAllCards");
        Assert.DoesNotContain(CreateData.Instance.elements, e => e.IsLockedInAlbum);
        // SkipPressed stays true only between pointer down and pointer up.
        Run("call DebugPanel.OnSkipPointerDown");
        Assert.True(DebugPanel.SkipPressed);
        Run("call DebugPanel.OnSkipPointerUp");
        Assert.False(DebugPanel.SkipPressed);
    }

    [Fact]
    public void CreditCounterCountsInStepsOrAtOnce()
    {
        Boot();
        Run("call Economics.InfoPanelShow true false false false");
        Assert.Equal("0", TextOf("CreditsText"));
        var shown = new List<string>();
        // The counter starts from the old value and changes every second frame in seven steps.
        // Each step shows 10·k/7 with the fraction dropped: 1, 2, 4, 5, 7, 8, 10.
        Run("call Economics.AddCredits 10 test true");
        shown.Add(TextOf("CreditsText"));
        for (int i = 0; i < 14; i++) { Host.Frame(); shown.Add(TextOf("CreditsText")); }
        Assert.Equal("0 1 1 2 2 4 4 5 5 7 7 8 8 10 10", string.Join(" ", shown));
        // With true, 25 is shown at once without counting.
        Run("call CreditTextView.Set 25 true");
        Assert.Equal("25", TextOf("CreditsText"));
    }

    [Fact]
    public void ExitPanelCancelHidesItAndSureQuits()
    {
        Boot();
        Find("ExitPanel").SetActive(true);
        // Cancel hides the panel without quitting, and Sure sets the host's quit request.
        Run("call ExitPanel.CancleClick");
        Assert.False(Find("ExitPanel").activeSelf);
        Assert.False(Host.QuitRequested);
        Run("call ExitPanel.SureClick");
        Assert.True(Host.QuitRequested);
    }

    [Fact]
    public void UnityEventCallerInvokesTheEventAtItsIndex()
    {
        Boot();
        // Index 1 leaves the about panel closed and throws nothing, while the call with no index
        // opens it.
        Run("call UnityEventCaller.CallUnityEvent 1");
        Assert.False(Find("AboutPanel").activeSelf);
        Assert.DoesNotContain(log, l => l.StartsWith("Exception"));
        Run("call UnityEventCaller.CallUnityEvent");
        Assert.True(Find("AboutPanel").activeSelf);
    }

    [Fact]
    public void CopyPositionFollowsTheChosenAxes()
    {
        Boot();
        var copy = Find("SlimeShadow").GetComponent<CopyPosition>();
        // With copyY off, the shadow keeps its own y while x and z follow the slime after one
        // frame.
        copy.copyY = false;
        Find("Slime").transform.position = new Vector3(1, 2, 3);
        float y = copy.transform.position.y;
        Host.Frame();
        Assert.Equal(new Vector3(1, y, 3), copy.transform.position);
    }

    [Fact]
    public void DragAlongATabStaysAndDragAcrossGoesToTheTabScroller()
    {
        Boot();
        Run("call Slimer.ShowSlimeSelection", "call SlimeGallery.ChangeGroup User");
        var snap = Find("TabScroller").GetComponent<HorizontalScrollSnap>();
        var tab = Find("Tab.User").GetComponent<ScrollRect>();
        // A mostly vertical drag stays with the tab and leaves page 0. A long leftward drag goes
        // to the scroller, turns to page 1, lights the Album tab and leaves the tab's vertical
        // scrolling off.
        Run("drag Tab.User 20 -300");
        Assert.Equal(0, snap.CurrentPage);
        Assert.True(tab.vertical);
        Run("drag Tab.User -1500 60");
        Assert.Equal(1, snap.CurrentPage);
        Assert.True(Find("Tab-Album").GetComponent<Animator>().GetBool("isOn"));
        Assert.False(tab.vertical);
        Assert.DoesNotContain(log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
    }

    [Fact]
    public void QuestListFixesSpacingAndWidthAndShowsWithoutScroll()
    {
        Boot();
        var qhl = Find("ProtosScrollRect").GetComponent<QuestHorizontalList>();
        var list = (RectTransform)qhl.transform.GetChild(0);
        list.sizeDelta = new Vector2(900, 100);
        qhl.spaceForTwo = 40;
        Transform[] items = list.Cast<Transform>().ToArray();
        foreach (Transform t in items) t.gameObject.SetActive(t == items[0] || t == items[1]);
        // Two active items in a 900-wide list get the 40 spacing meant for two, and the outer
        // width shrinks to 610.
        qhl.FixList();
        Assert.Equal((40f, 610f), (list.GetComponent<HorizontalLayoutGroup>().spacing, ((RectTransform)qhl.transform).sizeDelta.x));
        items[2].gameObject.SetActive(true);
        list.sizeDelta = new Vector2(300, 100);
        // With three items in a 300-wide list, the spacing is 0 and the outer width matches the
        // list's 300.
        qhl.FixList();
        Assert.Equal((0f, 300f), (list.GetComponent<HorizontalLayoutGroup>().spacing, ((RectTransform)qhl.transform).sizeDelta.x));

        qhl.gameObject.SetActive(false);
        list.anchoredPosition = new Vector2(-200, 0);
        // ShowWithoutScroll activates the list and keeps its -200 offset, while a plain disable
        // and enable resets the offset to 0.
        qhl.ShowWithoutScroll();
        Assert.Equal(-200f, list.anchoredPosition.x);
        qhl.gameObject.SetActive(false);
        qhl.gameObject.SetActive(true);
        Assert.Equal(0f, list.anchoredPosition.x);

        // A list that was never active yet.
        var never = new GameObject("NeverShown", typeof(RectTransform));
        // A list that has never been active is also activated and keeps its -50 offset.
        never.SetActive(false);
        var neverList = new GameObject("List", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        neverList.transform.SetParent(never.transform);
        ((RectTransform)neverList.transform).anchoredPosition = new Vector2(-50, 0);
        never.AddComponent<QuestHorizontalList>().ShowWithoutScroll();
        Assert.Equal((true, -50f), (never.activeSelf, ((RectTransform)neverList.transform).anchoredPosition.x));
    }

    [Fact]
    public void GalleryBarMarksTheGroupAndMovesTheHighlight()
    {
        Boot();
        Run("call Slimer.ShowSlimeSelection", "call SlimeGallery.ChangeGroup Premade");
        // Premade is the fourth group, so only the last button is marked.
        Assert.Equal(new[] { false, false, false, true }, Find("GalleryBar").GetComponentsInChildren<Animator>().Select(a => a.GetBool("isOn")));
        Assert.Equal(810f, ((RectTransform)Find("Highlight").transform).anchoredPosition.x, 2);
        GalleryBar.Instance.SetHighlightPos(0.5f);
        // Half of the 810 used for the fourth group gives 405, so the highlight's x grows in
        // proportion to the value passed.
        Assert.Equal(405f, ((RectTransform)Find("Highlight").transform).anchoredPosition.x, 2);
    }

    [Fact]
    public void StringInListTakesAListOrAStaticMethod()
    {
        Boot();
        Assert.Equal(new[] { "a", "b" }, new StringInList("a", "b").List);
        Assert.Equal(CreateData.Instance.protos.Select(p => p.name), new StringInList(typeof(CreateData), "GetProtoNames").List);
        // An unknown method name gives a null list and logs an error naming the method and type.
        Assert.Null(new StringInList(typeof(CreateData), "Nope").List);
        Assert.Contains("Error: NO SUCH METHOD Nope FOR CreateData", log);
    }

    [Fact]
    public void DecoElementRoundTripsThroughItsSavedForm()
    {
        Boot();
        var deco = new DecoElement(SlimeStorage.GetSlimeData("Stars").decos[0]);
        // Converts the deco to its saved form, then through JSON and back, and expects the child
        // object, count, scale, rotation flag and material colours to survive.
        var back = new DecoElement(JsonUtility.FromJson<DecoElementData>(JsonUtility.ToJson(new DecoElementData(deco))));
        Assert.Equal(("Star", 8, 2f, true), (back.childObject.name, back.childCount, back.childScale, back.allowChild3dRotation));
        Assert.Equal(deco.childMaterials.Select(m => m.color), back.childMaterials.Select(m => m.color));
        var missing = new DecoElementData { childObject = "Nope", childScale = 0 };
        // A missing child object gives null and logs an error, and a saved scale of 0 comes back
        // as 1.
        Assert.Equal((null, 1f), (new DecoElement(missing).childObject, new DecoElement(missing).childScale));
        Assert.Contains("Error: Missing GameObject: Nope", log);
    }

    [Fact]
    public void PushTileShowsItemsReportsClicksRotatesVideosAndReadsTheCache()
    {
        // Binding port 0 and reading the assigned port, then stopping, gives a free port for the
        // HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var hits = new List<string>();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        byte[] png = File.ReadAllBytes(Path.Combine(Root, "Assets/Resources/out_ui_kuang.png"));
        // Starts open so video replies go out at once; Reset later holds them back.
        var videoGate = new ManualResetEventSlim(true);
        // A background thread serves requests until the listener closes. The HttpListenerException
        // thrown then ends the loop.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // Each path is recorded, mp4 requests wait at the gate, png paths get the real
                    // image bytes and all others get three filler bytes.
                    HttpListenerContext c = http.GetContext();
                    lock (hits) hits.Add(c.Request.Url.AbsolutePath);
                    if (c.Request.Url.AbsolutePath.EndsWith("mp4")) videoGate.Wait();
                    byte[] body = c.Request.Url.AbsolutePath.EndsWith("png") ? png : new byte[] { 1, 2, 3 };
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }
            catch (HttpListenerException) { }
        }) { IsBackground = true }.Start();
        string url = "http://127.0.0.1:" + port;
        // Two items, an image and a video, each with a show string that appears in the exposure
        // and click logs.
        File.WriteAllText(Path.Combine(SaveDir, "xyx-items.json"), "[{\"icon\":\"" + url + "/a.png\",\"adShowUrl\":\"show-a\"},{\"icon\":\"" + url + "/b.mp4\",\"adShowUrl\":\"show-b\"}]");
        try
        {
            Boot();
            Transform tile = Find("PushTile").transform;
            // Steps up to 300 frames, sleeping 5 ms each so the downloads can progress, until the
            // tile reaches full scale.
            System.Action shown = () => { for (int i = 0; i < 300 && tile.localScale != Vector3.one; i++) { Host.Frame(); Thread.Sleep(5); } Assert.Equal(Vector3.one, tile.localScale); };
            shown();
            Assert.NotNull(Find("PushIcon").GetComponent<RawImage>().texture);
            Assert.Contains("Log: Xyx exposure: " + url + "/a.png show-a", log);

            // A click logs the item, scales the tile to zero and moves on to the video, which
            // hides the raw image icon.
            Run("call PushItem.OnClick");
            Assert.Contains("Log: Xyx click: " + url + "/a.png show-a", log);
            Assert.Equal(Vector3.zero, tile.localScale);
            shown();
            Assert.False(Find("PushIcon").activeSelf);
            Assert.Contains("Log: Xyx exposure: " + url + "/b.mp4 show-b", log);

            // 15 × 30 frames, 15 seconds at 30 frames per second, turns back to the image. Each
            // file was fetched only once, so the returning image is read from the cache.
            Host.Frames(15 * 30);
            shown();
            Assert.True(Find("PushIcon").activeSelf);
            Assert.Single(log, l => l.StartsWith("Log: Xyx click"));
            Assert.Single(Directory.GetFiles(Path.Combine(SaveDir, "ImageCache")));
            lock (hits) Assert.Equal(new[] { "/a.png", "/b.mp4" }, hits);

            // A video download that ends after the tile moved on to the cached image is kept as
            // that video's own cache, and the image's cache stays as it was.
            videoGate.Reset();
            // With the gate closed and the video cache deleted, two clicks move on to the video
            // and back to the cached image while the video download stalls.
            File.Delete(Directory.GetFiles(Path.Combine(SaveDir, "VideoCache")).Single());
            Run("call PushItem.OnClick", "call PushItem.OnClick");
            shown();
            videoGate.Set();
            // Opening the gate lets the stalled download finish; frames are stepped until its file
            // appears.
            for (int i = 0; i < 300 && Directory.GetFiles(Path.Combine(SaveDir, "VideoCache")).Length == 0; i++) { Host.Frame(); Thread.Sleep(5); }
            Assert.Single(Directory.GetFiles(Path.Combine(SaveDir, "VideoCache")));
            // The image cache still holds the png bytes, so the late video did not overwrite it.
            Assert.Equal(png, File.ReadAllBytes(Directory.GetFiles(Path.Combine(SaveDir, "ImageCache")).Single()));
            Assert.True(Find("PushIcon").activeSelf);
        }
        finally
        {
            // Releases any held request before the listener closes.
            videoGate.Set();
            http.Close();
        }
    }
}
