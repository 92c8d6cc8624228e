/*
 * Drives the gallery through Actions lines and reads the visible cells row by row. Slimes are
 * seeded by writing save files copied from the Ocean Blue asset before Boot. Boot sets prefs for
 * onboarding, the yucky row and credits, starts the scene and opens the selection. Rows groups
 * each tab's components by parent row, ordered from top to bottom, so a layout can be compared as
 * nested arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Xunit;

/// <summary>The gallery in the scene of example/: browse, change slime, buy, album tab and tabs.</summary>
public class GalleryTests : EngineTest
{
    /// <summary>
    /// Every log message, with exceptions prefixed so NoExceptions can find them.
    /// </summary>
    readonly List<string> log = new List<string>();

    // A returning player (onboarding done), so the app starts in play, not in the creator.
    void Boot(int credits = 0, int yucky = 1)
    {
        PlayerPrefs.SetInt("OnboardState", 2);
        // 1 shows the yucky premade row and 0 hides it.
        PlayerPrefs.SetInt("ShowYucky", yucky);
        PlayerPrefs.SetInt("Credits", credits);
        ProductTester.Instance = null;  // one per process; a fresh one reads the variant set here
        Application.logMessageReceived += (c, s, t) => log.Add(t == LogType.Exception ? "Exception " + c : c);
        Scene.Boot();
        Run("call Slimer.ShowSlimeSelection");
    }

    // A saved user slime as Slimer.InitSlimeAndSave names it ("__user_[ad_]{baseLabel}{uuid}"), with its label.
    string SaveSlime(string baseLabel, string label)
    {
        // The GUID bytes, in URL-safe Base64, make each name unique.
        string name = "__user_" + baseLabel + GameUtils.Base64UriSafeEncode(Guid.NewGuid().ToByteArray());
        SlimeData d = JsonUtility.FromJson<SlimeData>(File.ReadAllText(SlimeStorage.GetAssetFname("Ocean Blue")));
        d.displayLabel = label;
        File.WriteAllText(Path.Combine(SaveDir, name + ".slm"), JsonUtility.ToJson(d));
        // The icon is copied too, since a saved slime is read as a .slm file with a png next to
        // it.
        File.Copy(SlimeStorage.GetAssetIconFname("Ocean Blue"), Path.Combine(SaveDir, name + ".png"));
        return name;
    }

    static void Run(params string[] actions) { foreach (string a in actions) Assert.Equal(string.Empty, Actions.Run(a)); }
    static SlimeGallery Gallery => SlimeGallery.Instance;
    static GameObject Find(string name) => Actions.FindOrNull(name);
    static Transform Tab(string g) => Find("Tab." + g).transform;

    // The shown gallery cell with that name.
    static GallerySlimeItem Item(string name) => Host.AllObjects.Select(g => g.GetComponent<GallerySlimeItem>())
        .Single(i => i != null && i.GetComponent<CanvasGroup>().alpha == 1 && GameUtils.DeepChild<Text>(i.gameObject, "Name").text == name);

    static string Text(GameObject panel, string child) => GameUtils.DeepChild<Text>(panel, child).text;

    /// <summary>
    /// Each component's parent is a row. Rows are ordered by descending y, so the top comes first,
    /// and cells faded by a CanvasGroup are left out.
    /// </summary>
    static List<string[]> Rows<T>(Transform tab, Func<T, string> label) where T : Component => tab.GetComponentsInChildren<T>()
        .Select(c => c.transform.parent).Distinct().OrderByDescending(r => r.localPosition.y)
        .Select(r => r.GetComponentsInChildren<T>().Where(c => c.GetComponent<CanvasGroup>() == null || c.GetComponent<CanvasGroup>().alpha == 1).Select(label).ToArray()).ToList();

    void NoExceptions() { Assert.DoesNotContain(log, l => l.StartsWith("Exception")); }

    [Theory, InlineData(0), InlineData(1)]
    public void ListsOwnWonAndPremadeSlimesInTheirTabsTwoToARow(int yucky)
    {
        SaveSlime("", "Bubbles");
        // The "ad_00002_" base label puts this slime in the Quest tab, not the User tab.
        SaveSlime("ad_00002_", "Level Two");
        Boot(yucky: yucky);
        Func<GallerySlimeItem, string> name = i => GameUtils.DeepChild<Text>(i.gameObject, "Name").text;

        Assert.Equal(new[] { new[] { "Bubbles" } }, Rows(Tab("User"), name));
        Assert.Equal(new[] { new[] { "Level Two" } }, Rows(Tab("Quest"), name));
        var premade = new List<string[]> { new[] { "Ocean Blue", "Mint Magic" }, new[] { "Galaxy", "Unicorn Dream" } };
        // The third premade row appears only when the yucky row is on.
        if (yucky == 1) premade.Add(new[] { "Swamp Goo", "Mud Pie" });
        Assert.Equal(premade, Rows(Tab("Premade"), name));
        // The yucky section's heading is present exactly when the row is shown.
        Assert.Equal(yucky == 1, Actions.Run("show Tab.Premade").Contains("猎奇软泥"));
        Assert.DoesNotContain("Gifts", Actions.Run("show SlimeSelectPanel"));
        // The internal default slime is listed for lookups but shown nowhere.
        Assert.Equal("__default", Gallery.SlimeNameToElement("__default").name);
        Assert.DoesNotContain("__", Actions.Run("show SlimeSelectPanel"));

        // A saved user slime's icon loads at 256 pixels wide.
        Assert.Equal(256, ((Texture2D)GameUtils.DeepChild<RawImage>(Item("Bubbles").gameObject, "Icon").texture).width);
        Assert.NotNull(GameUtils.DeepChild<RawImage>(Item("Galaxy").gameObject, "Icon").texture);
        // Premade slimes that are not yet bought show their price.
        Assert.Equal("60", Text(Item("Galaxy").gameObject, "Price"));
        NoExceptions();
    }

    [Fact]
    public void TappingAnOwnedSlimeLoadsItOnScreen()
    {
        string mine = SaveSlime("", "Bubbles");
        Boot();
        // The name is quoted because it holds a space.
        Run("tap \"Ocean Blue\"");
        Host.Frames(5);
        Assert.Equal("Ocean Blue", Slimer.Instance.slimeName);
        // The choice is stored in prefs as CurrentSlime, and the gallery closes.
        Assert.Equal("Ocean Blue", PlayerPrefs.GetString("CurrentSlime"));
        Assert.False(Gallery.IsGalleryActive());
        Assert.Contains("Analytics event: ChangeSlime {slime=Ocean Blue, source=gallery}", log);

        Run("call Slimer.ShowSlimeSelection");
        Run("tap Bubbles");
        Host.Frames(5);
        // A user slime is tapped by its label, but it loads under its file name.
        Assert.Equal(mine, Slimer.Instance.slimeName);
        Assert.Equal("Bubbles", Slimer.Instance.displayLabel);
        NoExceptions();
    }

    [Fact]
    public void BuyingDeductsTheCostForGoodAndTooFewCreditsShowTheLockedPanel()
    {
        Boot(credits: 100);
        GameObject available = Find("SlimeAvailablePanel"), locked = Find("SlimeLockedPanel");
        Run("tap Galaxy");
        Assert.True(available.activeSelf);
        Assert.Equal("60", Text(available, "PriceText"));
        Assert.Equal("Galaxy", Text(available, "Name"));
        Run("tap BuyButton");
        // 100 credits minus the price of 60 leaves 40.
        Assert.Equal(40, Economics.Instance.Credits);
        Assert.True(Gallery.SlimeNameToElement("Galaxy").IsPurchased);
        Assert.False(available.activeSelf);
        Assert.True(Gallery.IsGalleryActive());
        // Once bought, the item hides its price and the gallery stays open.
        Assert.False(Item("Galaxy").transform.Find("Price").gameObject.activeSelf);

        Run("tap \"Unicorn Dream\"");
        Assert.True(locked.activeSelf);
        // An unaffordable slime shows the locked panel and does not change the current slime.
        Assert.Equal(Slimer.DEFAULT_SLIME_NAME, Slimer.Instance.slimeName);
        Assert.Equal("500", Text(locked, "PriceText"));
        // The slider is 40 / 500 = 0.08 of the way to the price.
        Assert.Equal(0.08f, GameUtils.DeepChild<Slider>(locked, "CreditSlider").value, 3);
        // No rewarded ad fills here, so no award button.
        Assert.False(Find("AwardButton").activeSelf);
        Assert.True(locked.transform.Find("Description").gameObject.activeSelf);
        Assert.Equal(40, Economics.Instance.Credits);
        NoExceptions();

        Host.Quit();
        // Destroys every root so that the purchase and the credits have to come back from saved
        // prefs.
        foreach (var root in Host.AllObjects.Where(g => g.transform.parent == null).ToList()) UnityEngine.Object.DestroyImmediate(root);
        Host.Init(Path.Combine(Root, "Assets"), SaveDir);
        Scene.Boot();
        Run("call Slimer.ShowSlimeSelection");
        Assert.Equal(40, Economics.Instance.Credits);
        Assert.True(Gallery.SlimeNameToElement("Galaxy").IsPurchased);
        Run("tap Galaxy");
        Host.Frames(5);
        // The bought slime now loads without a purchase panel.
        Assert.Equal("Galaxy", Slimer.Instance.slimeName);
    }

    [Fact]
    public void AlbumShowsCardsInRowsOfThreeAndScrollsToACard()
    {
        Boot();
        // Hidden cards give null, which is filtered out, and a locked card's label ends with "*".
        Func<AlbumCard, string> card = c => c.gameObject.activeSelf ? Text(c.gameObject, "Label") + (c.transform.Find("Locked").gameObject.activeSelf ? "*" : "") : null;
        var rows = Rows(Tab("Album"), card).Select(r => r.Where(l => l != null).ToArray()).ToList();
        // Protos fill rows of three, giving three full rows and one single; decos and colours each
        // start a row of their own.
        Assert.Equal(new[] { new[] { "Classic", "Glitter*", "Fluffy*" }, new[] { "Photo", "Butter", "Cloud" }, new[] { "Jelly", "Crunchy", "Clear" }, new[] { "Metallic" },
            new[] { "Stars*", "Beads*" }, new[] { "Red", "Blue*", "Green*" } }, rows);

        Run("call SlimeGallery.ChangeGroup Quest");
        // Starts from another tab to show that scrolling to a card also switches to the album
        // page.
        Gallery.ScrollToAlbumCard(CreateData.Instance.allProtoColors["Green"]);
        Host.Frames(40);
        Assert.Equal((int)SlimeGallery.Group.Album, Find("TabScroller").GetComponent<HorizontalScrollSnap>().CurrentPage);
        // Three headers of 100 and five rows of 300 above the colour row bring it to the top.
        Assert.Equal(1800f, ((RectTransform)Tab("Album").Find("SlimeGrid")).anchoredPosition.y, 1);
        NoExceptions();
    }

    [Fact]
    public void TabsSwitchTheScrollerAndBarAndTheActiveTabScrollsToTop()
    {
        // Nine user slimes make the User tab long enough to scroll.
        for (int i = 0; i < 9; i++) SaveSlime("", "Mine" + i);
        Boot();
        var snap = Find("TabScroller").GetComponent<HorizontalScrollSnap>();
        // A tab is lit when its Animator's isOn flag is set.
        Func<string, bool> lit = g => Find("Tab-" + g).GetComponent<Animator>().GetBool("isOn");
        Assert.True(lit("User"));

        // One digit per toggle in bar order, User first, so "1000" means User is on.
        Func<string> on = () => string.Concat(Find("GalleryBar").GetComponentsInChildren<Toggle>().Select(t => t.isOn ? "1" : "0"));
        Assert.Equal("1000", on());

        Run("tap Tab-Quest");
        // The Quest tab is page 2 and the third toggle.
        Assert.Equal(2, snap.CurrentPage);
        Assert.Equal("0010", on());
        Assert.True(lit("Quest"));
        Assert.False(lit("User"));

        // Swiped back to the User tab, scrolled down, then its tab tapped.
        snap.ChangeScreen(0);
        // Swiping the scroller also relights the matching tab.
        Assert.True(lit("User"));
        Run("tap Tab-User", "frames 10");
        ScrollRect sr = Tab("User").GetComponent<ScrollRect>();
        // Zero puts the list at its bottom, which the assertion confirms before the tab is tapped
        // again.
        sr.normalizedPosition = Vector2.zero;
        Assert.Equal(0f, sr.normalizedPosition.y, 3);
        // Tapped again, the active tab stays on and says so again.
        Run("tap Tab-User", "frames 10");
        Assert.Equal(1f, sr.normalizedPosition.y, 3);
        Assert.Equal("1000", on());
        Assert.Equal(0, snap.CurrentPage);
        NoExceptions();
    }
}
