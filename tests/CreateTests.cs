/*
 * Drives the whole slime maker through scripted input lines run by Actions, then reads panels,
 * buttons, the Slimer and saved files. Boot writes an optional remote config into the save folder
 * and starts the scene. When a beforeStart hook is given, it runs between building the scene and
 * the first frames, so prefs set there are seen at start-up. Run turns "@M" lines into calls on
 * SlimeCreator and concatenates whatever the actions print, which the "show" lines use to inspect
 * a panel's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Make your own slime through the scene of example/: its steps, locks, purchases and saving.</summary>
public class CreateTests : EngineTest
{
    /// <summary>
    /// Every log message of every type, prefixed with its LogType name, so "Exception ..." entries
    /// can be searched for by prefix.
    /// </summary>
    readonly List<string> logs = new List<string>();
    /// <summary>
    /// The live Slimer, looked up on each use because a restart replaces it.
    /// </summary>
    static Slimer S => Slimer.Instance;

    void Boot(string config = null, Action beforeStart = null)
    {
        Directory.CreateDirectory(SaveDir);
        // The config must be on disk before the scene starts, because it is read at boot.
        if (config != null) File.WriteAllText(Path.Combine(SaveDir, "remote-config.json"), config);
        Application.logMessageReceived += (c, s, t) => logs.Add(t + " " + c);
        if (beforeStart == null) { Scene.Boot(); return; }
        Scene.Build();
        beforeStart();
        // With a hook, the scene is only built, so quests are loaded here by hand before frames
        // are stepped.
        QuestData.Instance.LoadLocal();
        // Steps at most 300 frames while waiting for Slimer to report ready, then 2 more so the
        // first panels settle.
        for (int i = 0; i < 300 && !Slimer.Ready; i++) Host.Frame();
        Host.Frames(2);
    }

    // "@M args" is a tap on a control wired to SlimeCreator.M.
    static string Run(params string[] lines) => string.Concat(lines.Select(l => Actions.Run(l[0] == '@' ? "call SlimeCreator." + l.Substring(1) : l)));
    /// <summary>
    /// Returns null for an unknown name, so the helpers below throw on a missing object.
    /// </summary>
    static GameObject Obj(string name) => Actions.FindOrNull(name);
    static bool On(string name) => Obj(name).activeSelf;
    static string Text(string name) => Obj(name).GetComponent<Text>().text;
    /// <summary>
    /// Finds a child by transform path under a named object, for example "LockPurchase/Value"
    /// inside a button.
    /// </summary>
    static GameObject In(string parent, string path) => Obj(parent).transform.Find(path).gameObject;
    static string Label(string parent, string path) => In(parent, path).GetComponent<Text>().text;
    /// <summary>
    /// Remote config that turns on the active economics mode, under which the timed element locks
    /// apply.
    /// </summary>
    const string Active = "{\"EconomicsMode\":\"Active\"}";
    /// <summary>
    /// The days count and its suffix joined with a space, as in "1 day" or "7 days".
    /// </summary>
    static string Days() => Text("DaysText") + " " + Text("DaysTextSuffix");
    /// <summary>
    /// The new badge on the Photo proto button, which shows once that proto's lock has run out.
    /// </summary>
    static bool Badge() => In("CreateProtoButton-Photo", "NewBadge").activeSelf;

    // One touch per ingredient: the fingers are let go after each.
    static void Stir(int touches = 3, int frames = 70)
    {
        // Each touch holds for the given number of frames and is then released; the 30 frames
        // afterwards let the step finish.
        for (int i = 0; i < touches; i++) Run("touch 540 960", "frames " + frames, "release");
        Run("frames 30");
    }

    /// <summary>
    /// Picks a proto by its button and stirs three times, one touch for each of its ingredients.
    /// </summary>
    static void Proto(string name) { Run("@OnCreateProto CreateProtoButton-" + name); Stir(); }

    [Fact]
    public void OpeningTheMakerGivesAButtonPerElementAndHidesAlbumLockedOnesInGacha()
    {
        // Without a hook this is a first start, which opens straight into the maker.
        Boot();
        Assert.True(On("CreateProtoPanel"));
        var cd = CreateData.Instance;
        foreach (var (prefix, list) in new (string, IEnumerable<CreateElement>)[] { ("CreateProtoButton-", cd.protos), ("CreateProtoColorButton-", cd.protoColors), ("CreateDecoButton-", cd.decos), ("CreateDecoColorButton-", cd.decoColors) })
            foreach (CreateElement e in list) Assert.Equal(!e.IsLockedInAlbum, On(prefix + e.buttonLabel));
        Assert.False(On("CreateProtoButton-Glitter"));
        // The close button stays hidden on a first start.
        Assert.False(On("CreateCloseButton"));
    }

    [Fact]
    public void ProtoStirsItsIngredientsThenColourThenTwoDecos()
    {
        Boot();
        Run("@OnCreateProto CreateProtoButton-Classic", "frames 30");
        Assert.Contains("\"Add glue\"", Run("show ActionsPanel"));
        // The slider stays at zero until a touch begins.
        Assert.Equal(0f, Obj("StirSlider").GetComponent<Slider>().value);
        Run("touch 540 960", "frames 40");
        Assert.True(Obj("StirSlider").GetComponent<Slider>().value > 0);
        // The first touch gets its remaining 30 frames here, and the other two ingredients follow.
        Run("frames 30", "release");
        Stir(2);
        Assert.True(On("CreateColorPanel"));

        Run("@OnCreateColor CreateProtoColorButton-Red");
        // A colour takes a single long touch.
        Stir(1, 360);
        Assert.Equal(CreateData.Instance.allProtoColors["Red"].color, S.textureOverrideColor);
        Assert.True(On("CreateChildrenPanel"));
        Assert.Equal("选择装饰品 #1", Text("CreateChildrenText"));

        Run("@OnCreateChildren CreateDecoButton-Stars");
        Assert.True(On("CreateChildrenColorPanel"));
        // Picking a deco adds its entry straight away, and cancelling the colour panel removes it
        // again.
        Assert.Single(S.decoData);
        Run("tap ChildColorCancelButton");
        Assert.Empty(S.decoData);
        Assert.False(On("CreateChildrenColorPanel"));

        Run("@OnCreateChildren CreateDecoButton-Stars", "@OnChangeChildColor CreateDecoColorButton-Neon", "frames 20");
        Assert.True(In("CreateDecoColorButton-Neon", "Selector").activeSelf);
        Run("@OnCreateChildColorDone", "frames 20");
        // No children are placed until the deco's stir runs.
        Assert.Empty(S.CurChildren);
        Stir(1, 320);
        Assert.Equal(8, S.transform.Cast<Transform>().Count(t => t.name == "Star"));
        // The Neon choice shows up in both the deco material and the rendered icon.
        Assert.Equal(Color.magenta, S.decoData[0].childMaterials[0].color);
        Assert.Contains(Color.magenta, S.RenderSlimeIcon(256).GetPixels());
        Assert.Equal("选择装饰品 #2", Text("CreateChildrenText"));

        Run("@OnCreateChildren CreateDecoButton-Beads");
        // Beads offer no colour choice: the no-choose title shows and the colour list is hidden.
        Assert.True(On("TitleNoChoose") && !On("ChildColorScollRect"));
        Run("@OnCreateChildColorDone");
        Stir(1, 320);
        Assert.Equal(10, S.transform.Cast<Transform>().Count(t => t.name == "Bead"));
        // After the second deco the maker moves on to naming.
        Assert.True(On("CreateLabelPanel"));
        Assert.DoesNotContain(logs, l => l.StartsWith("Exc"));
    }

    [Fact]
    public void TheDefaultDecoColourKeepsTheDecosOwnColoursAndANamedOneRecoloursItsObjects()
    {
        Boot();
        Proto("Classic");
        // Copied before use, so the later check can prove the Pastel element's own colours were
        // not changed.
        Color[] pastel = CreateData.Instance.allDecoColors["Pastel"].colors.ToArray();
        Run("@OnCreateColor CreateProtoColorButton-None", "frames 20", "@OnCreateChildren CreateDecoButton-Stars", "@OnChangeChildColor CreateDecoColorButton-Pastel", "@OnCreateChildColorDone");
        Stir(1, 320);
        Assert.Equal(pastel, S.decoData[0].childMaterials.Select(m => m.color));
        Assert.All(S.transform.Cast<Transform>().Where(t => t.name == "Star"), t => Assert.Contains(t.GetComponent<Renderer>().sharedMaterial.color, pastel));
        // Opened, the default button holds the stars' own colours, and kept, it leaves them so.
        Run("@OnCreateChildren CreateDecoButton-Stars");
        // The Stars slime's saved deco colours are what the Default deco-colour button offers for
        // Stars.
        Color[] own = SlimeStorage.GetSlimeData("Stars").decos[0].childMaterials.Select(m => m.color).ToArray();
        Assert.Equal(own, Obj("CreateDecoColorButton-Default").GetComponent<CreateElementButton>().DecoColor.colors);
        Run("@OnCreateChildColorDone");
        Stir(1, 320);
        // Keeping the default puts the deco's own colours on the second deco.
        Assert.Equal(own, S.decoData[1].childMaterials.Select(m => m.color));
        Assert.Equal(pastel, CreateData.Instance.allDecoColors["Pastel"].colors);
    }

    [Fact]
    public void ANamedSlimeIsSavedShownAndListedAfterARestart()
    {
        Boot();
        Proto("Classic");
        // Choosing no deco skips the decos and goes straight to the label step with its default
        // label.
        Run("@OnCreateColor CreateProtoColorButton-None", "frames 20", "@OnCreateChildren CreateDecoButton-None", "frames 5");
        Assert.Equal("首次", S.displayLabel);
        // OnChangeLabelText sets the typed text and OnChangeCreateLabel applies it. This name is
        // refused with a hint, and the label is left as it was.
        Run("@OnChangeLabelText MyBastard", "@OnChangeCreateLabel MyBastard");
        Assert.Contains("\"名字不合格\"", Run("show HintPanel"));
        Assert.Equal("首次", S.displayLabel);
        Run("@OnChangeCreateLabel \"שלום 7\"");
        // The displayed text has the Hebrew letters in reverse order, while the space and the
        // digit stay in place.
        Assert.Equal("םולש 7", Text("DisplayText"));
        // The surrounding spaces are trimmed off, giving "Bob".
        Run("@OnChangeLabelText Bob", "@OnChangeCreateLabel \" Bob \"");
        Assert.Equal("Bob", Text("DisplayText"));

        Run("@OnCreateLabelComplete");
        // Finishing the label leaves 10 credits.
        Assert.Equal(10, Economics.Instance.Credits);
        Assert.Equal("Bob", Label("CreateDoneCanisterHolder", "Name"));
        Run("@OnCreateDone", "frames 10");
        // Exactly one user save is written. Its file name, without ".slm", becomes the slime name,
        // and its icon is saved next to it as a png.
        string name = Path.GetFileNameWithoutExtension(Directory.GetFiles(SaveDir, "__user_*.slm").Single());
        Assert.True(File.Exists(Path.Combine(SaveDir, name + ".png")));
        Assert.Equal(name, S.slimeName);
        Assert.Equal("Bob", S.displayLabel);

        Host.Quit();
        // Destroys every root object so the second boot builds a fresh scene, while the save
        // folder is kept.
        foreach (var g in Host.AllObjects.Where(g => g.transform.parent == null).ToList()) UnityEngine.Object.DestroyImmediate(g);
        Host.Init(Path.Combine(Root, "Assets"), SaveDir);
        Boot();
        Assert.Equal(name, S.slimeName);
        Run("call Slimer.ShowSlimeSelection");
        Assert.Contains("\"Bob\"", Run("show Tab.User"));
        SlimeRecipeData r = SlimeStorage.GetSlimeData(name).recipeData;
        // The recipe keeps the proto, the colour and an empty deco list.
        Assert.Equal(("Classic", "None", 0), (r.proto, r.color, r.decos.Count));
    }

    [Fact]
    public void APricedElementIsBoughtWithCredits()
    {
        // With LongLock off no element is time-locked, so only priced elements are barred.
        Boot("{\"EconomicsMode\":\"Active\",\"LongLock\":false}");
        Assert.Empty(SlimeCreator.Instance.UnavailableElements);
        Assert.Equal("2", Label("CreateProtoColorButton-Blue", "LockPurchase/Value"));
        Proto("Classic");
        Run("@OnCreateColor CreateProtoColorButton-Blue");
        // With no credits the unpurchasable panel shows instead of the purchase panel.
        Assert.True(On("PurchaseUnavailablePanel") && !On("PurchaseAvailablePanel"));
        Economics.Instance.AddCredits(10, "test", false);
        Run("@OnCreateColor CreateProtoColorButton-Blue");
        Assert.Equal("Get Color|Blue|2", string.Join("|", new[] { "Title", "Label", "Price" }.Select(n => Label("PurchaseAvailablePanel", n))));
        Run("tap BuyButton");
        // 10 credits minus Blue's price of 2 leaves 8.
        Assert.Equal(8, Economics.Instance.Credits);
        Assert.True(On("PurchaseDonePanel") && !On("PurchaseAvailablePanel"));
        Assert.False(In("CreateProtoColorButton-Blue", "LockPurchase").activeSelf);
        Run("@OnCreateColor CreateProtoColorButton-Blue");
        // Once bought, picking Blue is accepted and the colour panel closes for the stir.
        Assert.False(On("CreateColorPanel"));
    }

    [Fact]
    public void ExpandedSelectionShowsTheGridAndACardPicksItsElement()
    {
        Boot();
        Run("@OnExpandSelection", "frames 30");
        // The expanded grid opens on the proto type only.
        Assert.True(On("ExpandCreateSelectionPanel") && On("Type.proto") && !On("Type.color"));
        Run("@OnExpandSelectionHide", "frames 10");
        Assert.False(On("ExpandCreateSelectionPanel"));
        // Tapping Card2 leaves the panel open, and only Card1 picks an element here.
        Run("@OnExpandSelection", "frames 30", "tap Card2", "frames 3");
        Assert.True(On("ExpandCreateSelectionPanel"));
        Run("tap Card1", "frames 3");
        Assert.False(On("ExpandCreateSelectionPanel") || On("CreateProtoPanel"));
        // Card1 picks Classic, closing both panels and loading it as the current slime.
        Assert.Equal("Classic", S.slimeName);
    }

    [Fact]
    public void CancelConfirmedEndsTheMakerAndStopsTheStir()
    {
        // Onboarding marked done before start keeps the app out of the maker, so it must be opened
        // with OnCreateStart.
        Boot(null, () => PlayerPrefs.SetInt("OnboardState", (int)Slimer.OnboardState.Done));
        Run("call Slimer.OnCreateStart", "frames 5", "@OnCreateProto CreateProtoButton-Classic", "touch 540 960", "frames 20");
        Run("@OnCreateCancel");
        Assert.True(On("CreateCancelPanel"));
        // The touch is released only after the confirm, so the cancel has to end a stir that is
        // still running.
        Run("@OnCreateCancelConfirm", "release", "frames 10");
        Assert.False(SlimeCreator.Instance.IsActive || On("CreatePanel") || On("StirSlimePanel"));
        Assert.True(On("MainUIPanel"));
        // The slime goes back to the default.
        Assert.Equal(Slimer.DEFAULT_SLIME_NAME, S.slimeName);
    }

    [Fact]
    public void ThePhotoProtoAsksFirstThenBlendsThePickedPhotoAndNoPhotoEndsTheCreation()
    {
        Boot();
        Proto("Photo");
        Assert.True(On("GreenScreenOnboardPanel"));
        Run("tap GreenScreenCancelButton", "frames 10");
        // Cancelling the green-screen prompt returns to the proto list, and the maker stays
        // active.
        Assert.True(!On("GreenScreenOnboardPanel") && On("CreateProtoPanel") && SlimeCreator.Instance.IsActive);
        Proto("Photo");
        Color before = S.reusablePixels[0];
        // "pick" sets the file the picker will return, and the load button then reads it.
        Run("pick " + Path.Combine(Root, "Assets", "Resources", "Textures", "blue.png"), "tap GreenScreenLoadButton", "frames 3");
        Assert.False(On("GreenScreenOnboardPanel"));
        var tex = (Texture2D)S.GetComponent<Renderer>().material.mainTexture;
        Assert.Equal("__user", tex.name);
        // The expected centre pixel is the average of the slime's first pixel before loading and
        // the photo's pixel.
        Color want = (before + Resources.Load<Texture2D>("Textures/blue").GetPixel(0, 0)) / 2f;
        Color got = tex.GetPixel(256, 256);
        // The summed RGB difference must stay under 0.03.
        Assert.True(Mathf.Abs(want.r - got.r) + Mathf.Abs(want.g - got.g) + Mathf.Abs(want.b - got.b) < 0.03f);
        Assert.True(On("CreateChildrenPanel"));

        // A pick with no file makes the load end the whole creation, which is logged with the
        // GreenSelect state.
        Run("pick", "@OnGreenscreenLoad", "frames 10");
        Assert.Contains(logs, l => l.Contains("CreateCancel {state=GreenSelect"));
    }

    [Fact]
    public void PauseStoresTheLongLockedElementsAndTheLongestOpenOneIsFound()
    {
        Boot(Active);
        Run("pause");
        // The names, joined by "|", are the long-locked elements that are still shut at a fresh
        // start, from the longest lock (Metallic) to the shortest (Fluffy).
        Assert.Equal("Metallic|Clear|Crunchy|Jelly|Cloud|Butter|__greenscreen|Fluffy", PlayerPrefs.GetString(CreateData.LOCKED_ELEMENTS_KEY));
        // At a fresh start no long lock has run out yet.
        Assert.Null(CreateData.Instance.GetRecentUnlocked());
        S.firstRunTime = DateTime.UtcNow.AddMinutes(-9000);
        // 9000 minutes since the first run opens every lock up to 8640 minutes. Clear, at 8640, is
        // the longest of those, and only Metallic at 10080 stays shut.
        Assert.Same(CreateData.Instance.allProtos["Clear"], CreateData.Instance.GetRecentUnlocked());
        Run("resume", "pause");
        // Pausing again stores only the lock that is still shut.
        Assert.Equal("Metallic", PlayerPrefs.GetString(CreateData.LOCKED_ELEMENTS_KEY));
    }

    [Fact]
    public void LockMinutesFollowTheButtonOrderAndLaterLocksCountDays()
    {
        Boot(Active);
        // Locks grow in the order of the buttons, from Fluffy at 60 minutes to Metallic at 10080.
        Assert.Equal(new[] { 60, 1440, 2880, 4320, 5760, 7200, 8640, 10080 }, SlimeCreator.Instance.UnavailableElements.Select(u => u.lockMinutes));
        // Glitter has no timed lock because it is quest-locked.
        Assert.Equal(0, CreateData.Instance.allProtos["Glitter"].lockMinutes);
        Assert.True(CreateData.Instance.allProtos["Fluffy"].isLongLock);
        Run("@OnCreateProto CreateProtoButton-Fluffy");
        // A lock under an hour shows as a clock counting down from 00:59:5x.
        Assert.Matches("^00:59:5\\d$", Text("ProtoNewTimer"));
        Run("@OnCreateProto CreateProtoButton-Photo");
        // The Photo proto's lock of 1440 minutes shows as 1 day, and Butter's 2880 minutes as 2
        // days.
        Assert.Equal("1 day", Days());
        Run("@OnCreateProto CreateProtoButton-Butter");
        Assert.Equal("2 days", Days());
        // A still-locked button is drawn at a quarter opacity.
        Assert.Equal(0.25f, Obj("CreateProtoButton-Butter").GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void TimedLocksCountDownToTheUnlockAndQuestLocksLeadToTheQuest()
    {
        Boot(Active, () => PlayerPrefs.SetInt("NewProtoIsUsed", 1));
        // A NewProtoIsUsed value set before start is found under NewProtoIsUsed01.
        Assert.Equal(1, PlayerPrefs.GetInt("NewProtoIsUsed01"));
        Run("@OnCreateProto CreateProtoButton-Metallic");
        // 10080 minutes show as 7 days.
        Assert.Equal("7 days", Days());
        Run("@OnCreateProto CreateProtoButton-Glitter");
        Assert.True(On("QuestLockPanel") && In("QuestLockPanel", "ProtoText").activeSelf && !In("QuestLockPanel", "DecoText").activeSelf);
        // The quest lock panel shows the proto text and names level 2.
        Assert.Contains("level 2", Label("QuestLockPanel", "Description"));
        Run("@OnCreateProto CreateProtoButton-Fluffy");
        Assert.Matches("^00:59:5\\d$", Text("ProtoNewTimer"));
        // Fluffy open, the photo proto is the first lock left: its countdown runs to its unlock.
        S.firstRunTime = DateTime.UtcNow.AddMinutes(-1440).AddSeconds(3725);
        Run("frames 1", "@OnCreateProto CreateProtoButton-Photo");
        // 3725 s is 01:02:05; the passing frame may have taken a second off.
        Assert.Matches("^01:02:0[45]$", Text("ProtoNewTimer"));
        Assert.False(Badge());
        // One minute past the 1440-minute lock: after a frame the badge appears.
        S.firstRunTime = DateTime.UtcNow.AddMinutes(-1441);
        Run("frames 1");
        Assert.False(On("ElementUnavailablePanel"));
        Assert.True(Badge());
        Run("@OnCreateProto CreateProtoButton-Photo");
        // Tapping the newly opened Photo proto records both prefs, hides the badge and logs the
        // unlock.
        Assert.Equal((1, 1), (PlayerPrefs.GetInt("NewProtoIsUsed1440"), PlayerPrefs.GetInt("NewElementOld.__greenscreen")));
        Assert.False(Badge());
        Assert.Contains(logs, l => l.Contains("ElementUnlock {name=__greenscreen, lockMinutes=1440"));
        Run("@GotoQuest", "frames 10");
        Assert.False(On("QuestLockPanel") || On("CreatePanel"));
        // GotoQuest closes the lock panel and the maker, and starts a quest from the DIY source.
        Assert.Contains(logs, l => l.Contains("QuestStartLevel {startFrom=DIY"));
    }
}
