/*
 * Drives gacha packs through Actions lines and checks GachaManager's counts and dates, credits,
 * the prize cards and the panels. Open shows the pack panel from the gallery and opens it,
 * returning the credits the prize cards added. Claim must follow an open to close the panel and
 * start the schedule for the next pack. Boot writes a remote config, with single quotes turned
 * into JSON double quotes, before the scene starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Xunit;

/// <summary>Gacha packs in the scene of example/: free-pack schedule, buying, opening, claiming, the notification.</summary>
public class GachaTests : EngineTest
{
    /// <summary>
    /// Only messages of the Exception type are collected; each test ends by requiring none.
    /// </summary>
    readonly List<string> exceptions = new List<string>();
    /// <summary>
    /// Every amount a coin card may carry.
    /// </summary>
    static readonly int[] CoinTable = { 1, 2, 5, 10, 20, 50, 100, 150, 200, 300 };

    void Boot(string remote = null)
    {
        if (remote != null) File.WriteAllText(Path.Combine(SaveDir, "remote-config.json"), remote.Replace('\'', '"'));
        Application.logMessageReceived += (c, s, t) => { if (t == LogType.Exception) exceptions.Add(c); };
        Scene.Boot();
    }

    /// <summary>
    /// Each action must print nothing, so an error message from Actions fails the test.
    /// </summary>
    static void Run(params string[] actions) { foreach (string a in actions) Assert.Equal("", Actions.Run(a)); }
    static GachaManager G => GachaManager.Instance;
    static GameObject O(string name) => Actions.FindOrNull(name);
    static string Text(string name) => O(name).GetComponent<Text>().text;
    static AlbumCard Card(int i) => O("PrizeCard" + i).GetComponent<AlbumCard>();
    static int Credits => Economics.Instance.Credits;

    // The pack tapped in the gallery and opened; returns the credits it brought.
    static int Open()
    {
        int before = Credits;
        Run("call GachaOpenPanel.Show gallery", "call GachaOpenPanel.Open");
        // The difference in credits is what the two cards paid out.
        return Credits - before;
    }

    [Fact]
    public void FreePacksFollowTheScheduleShowTheCountdownAndSurviveARestart()
    {
        Boot("{'SecondGachaMinutes': 30, 'GachaUnlockHour': 5}");
        // A first start holds one free pack.
        Assert.Equal(1, G.gachaCount);
        Run("call Slimer.ShowSlimeSelection");
        Assert.True(O("GachaAvailablePanel").activeSelf);
        Assert.False(O("GachaUnavailablePanel").activeSelf);
        Assert.Equal("1", Text("GachaCount"));
        Assert.Equal("1", O("GachaBadge").GetComponentInChildren<Text>(true).text);

        // Second: SecondGachaMinutes after the first is opened.
        Open();
        Run("call GachaOpenPanel.Claim");
        Assert.Equal(0, G.gachaCount);
        Assert.True(G.pendingGacha);
        // The next free pack is due SecondGachaMinutes after the claim, here 30 minutes.
        Assert.InRange((G.nextGachaTime - DateTime.Now).TotalMinutes, 29.9, 30);
        Assert.True(O("GachaCountdown").activeInHierarchy);
        // The countdown shows 00:29:5x, or 00:30:00 in the same second.
        Assert.Matches("^00:(29:5|30:00)", Text("GachaCountdown"));

        DateTime next = G.nextGachaTime;
        Host.Quit();
        Host.Init(Path.Combine(Root, "Assets"), SaveDir);
        Boot();
        // The due time, the held count and the pending flag all survive the restart.
        Assert.Equal(next, G.nextGachaTime);
        Assert.Equal(0, G.gachaCount);
        Assert.True(G.pendingGacha);

        // Due: the held count rises; once opened, the next is the next day at GachaUnlockHour.
        G.nextGachaTime = DateTime.Now.AddSeconds(-1);
        // The stored date is set as well, so it matches the value in memory.
        GameUtils.SetPrefsDate("nextGachaTime", G.nextGachaTime);
        // One frame past the due time turns the pending pack into a held one.
        Run("frames 1");
        Assert.Equal(1, G.gachaCount);
        Assert.False(G.pendingGacha);
        Open();
        Run("call GachaOpenPanel.Claim");
        // After the second free pack the next one falls at 05:00 the next day, from
        // GachaUnlockHour.
        Assert.Equal(DateTime.Now.Date.AddDays(1).AddHours(5), G.nextGachaTime);
        Assert.Equal(3, G.freeGachasGiven);

        // A countdown over a day shows its whole hours.
        G.nextGachaTime = DateTime.Now.AddHours(25).AddSeconds(30);
        Run("frames 1");
        // Hours are not wrapped at a day: 25 hours and 30 seconds show as 25:00:xx.
        Assert.StartsWith("25:00:", Text("GachaCountdown"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BuyingCostsThePriceOpensThePackAndTheFirstBuyIsPointedAt()
    {
        Boot("{'GachaPrice': 100}");
        Open();
        Run("call GachaOpenPanel.Claim");
        // 99 credits is one short of the price of 100.
        PlayerPrefs.SetInt("Credits", 99);
        Assert.False(G.IsFirstGachaBuyAvailable());
        // Buying without enough credits changes nothing and opens no panel.
        Run("call GachaManager.BuyGahca");
        Assert.Equal(99, Credits);
        Assert.Equal(0, G.gachaCount);
        Assert.False(O("GachaOpenPanel").activeSelf);

        PlayerPrefs.SetInt("Credits", 150);
        Assert.True(G.IsFirstGachaBuyAvailable());
        Run("call Slimer.ShowSlimeSelection", "frames 70");
        // After 70 frames the pointer finger marks the first buy as affordable.
        Assert.True(O("Finger").activeSelf);

        O("GachaUnavailablePanel").GetComponent<Button>().onClick.Invoke();
        Host.Frame();
        // 150 minus the price of 100 leaves 50.
        Assert.Equal(50, Credits);
        Assert.Equal(1, G.gachaCount);
        Assert.Equal(1, G.boughtGachas);
        Assert.False(G.IsFirstGachaBuyAvailable());
        Assert.True(O("OpenButton").activeInHierarchy);

        // The first bought pack brings a proto or a deco.
        Run("call GachaOpenPanel.Open");
        // At least one of the two cards holds a proto or a deco.
        Assert.Contains(new[] { Card(1), Card(2) }, c => c.Element != null &&
            (c.Element.Type == CreateElement.ElemType.proto || c.Element.Type == CreateElement.ElemType.child));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void OpeningGivesTwoPrizesCountsThemAndEndsOnboarding()
    {
        Boot();
        Assert.NotEqual(Slimer.OnboardState.Done, Slimer.Instance.GetOnboardState());
        int credits = Open();

        // The credits gained equal the coins on both cards; an element card counts as zero.
        Assert.Equal(Card(1).Coins + Card(2).Coins, credits);
        // Exactly one card holds a proto, and winning it unlocks it in the album.
        AlbumCard main = new[] { Card(1), Card(2) }.Single(c => c.Element != null && c.Element.Type == CreateElement.ElemType.proto);
        Assert.False(main.Element.IsLockedInAlbum);
        Assert.Equal(main.Element.buttonLabel, GameUtils.DeepChild<Text>(main.gameObject, "Label").text);
        foreach (AlbumCard c in new[] { Card(1), Card(2) }.Where(c => c.Element == null))
        {
            Assert.Contains(c.Coins, CoinTable);
            // Coin cards show their amount formatted like credits.
            Assert.Equal(Economics.FormatCredit(c.Coins), GameUtils.DeepChild<Text>(c.gameObject, "Label").text);
        }
        Assert.Equal(0, G.gachaCount);
        // Opening the first pack finishes onboarding.
        Assert.Equal(Slimer.OnboardState.Done, Slimer.Instance.GetOnboardState());
        Assert.False(O("OpenButton").activeSelf);
        Assert.True(O("ClaimButton").activeSelf);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void EmptyingTheAlbumIsReportedOnceAndThenPacksGiveCoins()
    {
        Boot();
        CreateElement last = CreateData.Instance.protos.First(p => p.IsLockedInAlbum);
        // Unlocks everything except one locked proto, so that proto is the only element left to
        // win.
        foreach (CreateElement e in CreateData.Instance.elements.Where(e => e != last)) e.AlbumUnlock();

        Open();
        Assert.Same(last, new[] { Card(1), Card(2) }.Select(c => c.Element).Single(e => e != null));
        Assert.False(CreateData.Instance.AnythingLeftInAlbum());
        // Emptying the album is counted once as an UnlockedAlbum event.
        Assert.Equal(1, Slimer.GetEventCount("UnlockedAlbum"));

        Run("call GachaOpenPanel.Claim");
        // Sets a held pack directly so another can be opened with the album empty.
        G.gachaCount = 1;
        int credits = Open();
        Assert.All(new[] { Card(1), Card(2) }, c => { Assert.Null(c.Element); Assert.Contains(c.Coins, CoinTable); });
        Assert.Equal(Card(1).Coins + Card(2).Coins, credits);
        // With nothing left in the album both cards pay coins, and the event is not counted again.
        Assert.Equal(1, Slimer.GetEventCount("UnlockedAlbum"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ClaimMarksTheCardsNewScrollsTheAlbumAndFliesTheCoins()
    {
        Boot();
        // No colour left: the second card brings coins.
        foreach (CreateElement e in CreateData.Instance.protoColors) e.AlbumUnlock();
        int credits = Open();
        Assert.True(credits > 0);
        CreateElement won = new[] { Card(1), Card(2) }.Select(c => c.Element).First(e => e != null);
        Run("call GachaOpenPanel.Claim");

        Assert.False(O("GachaOpenPanel").activeSelf);
        Assert.True(O("SlimeSelectPanel").activeSelf);
        Assert.True(O("GachaInfoPanel").activeSelf);
        Assert.True(won.IsNew);
        // Claiming scrolls the gallery to the album page.
        Assert.Equal((int)SlimeGallery.Group.Album, O("TabScroller").GetComponent<HorizontalScrollSnap>().CurrentPage);
        // Claiming spawns coin clones under the collector, and 60 frames later they are gone with
        // the credits text updated.
        Assert.Contains(O("CoinCollector").GetComponentsInChildren<Transform>(), t => t.name.StartsWith("Coin(Clone)"));
        Run("frames 60");
        Assert.DoesNotContain(O("CoinCollector").GetComponentsInChildren<Transform>(), t => t.name.StartsWith("Coin(Clone)"));
        Assert.Equal(Economics.FormatCredit(Credits), Text("CreditsText"));
        GameObject albumCard = O("Tab.Album").GetComponentsInChildren<AlbumCard>().Single(c => c.Element == won).gameObject;
        // The won element's album card shows its New marker.
        Assert.True(GameUtils.DeepChild(albumCard, "New").activeSelf);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ANotificationOpensThePackPanelOnlyWhenAPackIsHeld()
    {
        // A first start is in the creator, with the first pack held.
        Boot();
        // While paused, a gacha notification arrives; it is handled after the next frames.
        Run("pause", "notification 500101 gacha x", "frames 10");
        Assert.True(O("OpenButton").activeInHierarchy);
        Assert.False(O("BusyPanel").activeSelf);
        // With a pack held, the notification opens the pack panel on the album page without the
        // busy overlay.
        Assert.Equal((int)SlimeGallery.Group.Album, O("TabScroller").GetComponent<HorizontalScrollSnap>().CurrentPage);

        Run("call GachaOpenPanel.Open", "call GachaOpenPanel.Claim", "pause", "notification 500101 gacha x", "frames 10");
        // With no pack held the same notification only opens the slime selection.
        Assert.False(O("GachaOpenPanel").activeSelf);
        Assert.True(O("SlimeSelectPanel").activeSelf);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void HeldCountIsClampedAtZeroAndReportedAboveTwo()
    {
        Boot();
        // A baseline, because start-up may already have logged errors.
        int errors = Slimer.GetEventCount("Error");
        G.gachaCount = -2;
        // A negative count is clamped to zero.
        Assert.Equal(0, G.gachaCount);
        G.gachaCount = 3;
        Assert.Equal(3, G.gachaCount);
        Assert.Equal("3", O("GachaBadge").GetComponentInChildren<Text>(true).text);
        // Both out-of-range sets are reported, raising the Error events by 2.
        Assert.Equal(errors + 2, Slimer.GetEventCount("Error"));
    }
}
