using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DeadMosquito.AndroidGoodies;
using UnityEngine;
using Xunit;

/// <summary>Ads rules, remote config, local notifications and the about panel, in the scene of example/.</summary>
public class AdsNotifTests : EngineTest
{
    readonly List<string> log = new List<string>();

    /// <summary>A network with fill, put in the place of the placeholder one.</summary>
    class FillNet : IAdNetwork
    {
        public bool ready = true, hidden;
        public string GetName() => "Fill";
        public int BannerHeight() => 50;
        public bool IsReady(AdType type) => ready;
        public void OnApplicationPause(bool pauseStatus) { }
        public void Hide() => hidden = true;
    }

    // A returning player (first run two days ago, onboarding done) unless newPlayer.
    void Boot(string remote = null, bool newPlayer = false)
    {
        // The scenes of earlier tests are gone, but their AdManagers still listen to remote config.
        typeof(FirebaseHelper).GetField("RemoteConfigUpdateAction", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        if (remote != null) Remote(remote);
        if (!newPlayer)
        {
            GameUtils.SetPrefsDate("FirstRunTime", DateTime.UtcNow.AddDays(-2));
            PlayerPrefs.SetString("FirstVersion", "3.7.0");
            PlayerPrefs.SetInt("OnboardState", 2);
        }
        Application.logMessageReceived += (c, s, t) => log.Add(t == LogType.Exception ? "Exception " + c : c);
        Scene.Boot();
    }

    FillNet Fill()
    {
        var net = new FillNet();
        ((List<IAdNetwork>)typeof(AdManager).GetField("networks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AdManager.Instance))[0] = net;
        return net;
    }

    static void Run(params string[] actions) { foreach (string a in actions) Assert.Equal("", Actions.Run(a)); }
    static int Pref(string key) => PlayerPrefs.GetInt(key, -99);
    int Events(string e) => log.Count(l => l.StartsWith("Analytics event: " + e));
    static bool Show(AdFlow flow) => AdManager.Instance.ShowIfAvailable(flow);
    static Notification Notif(int id) => AGNotificationManager.Notifications.Single(n => n.Id == id);
    void Remote(string json) => File.WriteAllText(Path.Combine(SaveDir, "remote-config.json"), json.Replace('\'', '"'));

    [Fact]
    public void CreateCounterFollowsTheRemoteMaxThroughCreationsAndCancels()
    {
        Boot("{'AdCreateCounterMax': 5}");
        Assert.Equal(4, Pref("AdCreateCounter"));
        Run("call Slimer.OnCreateStart", "frames 10");
        // The slot is due but nothing fills: the counter holds and the creator goes on.
        Assert.Equal(4, Pref("AdCreateCounter"));
        Assert.Equal(1, Events("AdNotReady {placement=Interstitial, flow=Create}"));
        Assert.True(SlimeCreator.Instance.IsActive);
        Run("call SlimeCreator.OnCreateCancelConfirm", "frames 10");
        Assert.Equal(3, Pref("AdCreateCounter"));
        Run("call Slimer.OnCreateStart", "frames 10");
        Assert.Equal((4, 1), (Pref("AdCreateCounter"), Events("AdNotReady")));
        Assert.DoesNotContain(log, l => l.StartsWith("Exception"));
    }

    [Fact]
    public void EachFlowCountsToItsSlotThenStartsOver()
    {
        Boot("{'AdDelaySeconds': 0}");
        Fill();
        var cycles = new Dictionary<AdFlow, string> { { AdFlow.Create, "TFFTF" }, { AdFlow.Change, "TFFFT" }, { AdFlow.Colorize, "TFF" } };
        foreach (var c in cycles)
            Assert.Equal(c.Value, string.Concat(c.Value.Select(_ => Show(c.Key) ? 'T' : 'F')));
        // Colorize and Greenscreen share the fun counter.
        Assert.True(Show(AdFlow.Greenscreen));
        Assert.Equal((0, 6, true), (Pref("AdFunCounter"), Events("AdShowInterstitial"), AdManager.Instance.IsPlayingAd));
        // Below display level 4 a quest only moves the Create counter.
        Assert.Equal(1, Pref("AdCreateCounter"));
        Assert.False(Show(AdFlow.Quest) || Show(AdFlow.Quest));
        Assert.Equal(2, Pref("AdCreateCounter"));
    }

    [Fact]
    public void NewPlayersGetSeedsAndAFirstDelay()
    {
        Boot(newPlayer: true);
        Assert.Equal(new[] { 1, 1, 1 }, new[] { Pref("AdCreateCounter"), Pref("AdChangeCounter"), Pref("AdFunCounter") });
        Fill();
        // Within the first twenty seconds no interstitial is allowed and nothing counts.
        Assert.False(Show(AdFlow.Create));
        Assert.Equal(1, Pref("AdCreateCounter"));
    }

    [Fact]
    public void RewardedAdsAreRationedAndInterstitialsSpaced()
    {
        Boot();
        Assert.False(Show(AdFlow.GetEnergy));
        Assert.False(PlayerPrefs.HasKey("AdRewardedLastTime"));
        Fill();
        Assert.True(Show(AdFlow.Create));
        // The next interstitial waits for the delay, and its counter does not move meanwhile.
        Assert.False(Show(AdFlow.Change));
        Assert.Equal(3, Pref("AdChangeCounter"));
        // Two rewarded per twenty minutes, shared by the rewarded flows, spacing aside.
        Assert.True(Show(AdFlow.GetEnergy));
        Assert.True(Show(AdFlow.BuySlime));
        Assert.False(Show(AdFlow.BuyCoins));
    }

    [Fact]
    public void NoAdsPurchaseStopsAllButBuyCoins()
    {
        Boot();
        Fill();
        IAPManager.SetPurchasedForTest(IAPManager.NO_ADS_SKU);
        Assert.False(Show(AdFlow.Create));
        Assert.False(Show(AdFlow.GetEnergy));
        Assert.Equal(2, Pref("AdCreateCounter"));
        Assert.True(Show(AdFlow.BuyCoins));
    }

    [Fact]
    public void BannerOpensWhenReadyAndClosesWhenNot()
    {
        Boot();
        var panel = (RectTransform)Actions.FindOrNull("MainUIPanel").transform;
        Assert.True(Show(AdFlow.PlaySlime));
        Assert.Equal(1, Events("AdNotReady {placement=Banner, flow=PlaySlime}"));
        var net = Fill();
        Run("frames 31");
        Assert.Equal(1, Events("AdShowBanner"));
        Assert.Equal(50, panel.offsetMin.y);
        net.ready = false;
        Run("frames 31");
        Assert.Equal((true, 0f, 1), (net.hidden, panel.offsetMin.y, Events("AdNotReady")));
    }

    [Fact]
    public void CountersStartOverAfterFourHoursAway()
    {
        Boot();
        AdManager.Instance.Cancel(AdFlow.Create);
        Run("pause", "resume");
        Assert.Equal(1, Pref("AdCreateCounter"));
        Run("pause");
        // Five hours away: the time of the pause moves back.
        GameUtils.SetPrefsDate("lastSessionTime", GameUtils.GetPrefsDate("lastSessionTime", DateTime.MaxValue).AddHours(-5));
        Run("resume");
        Assert.Equal(2, Pref("AdCreateCounter"));
    }

    [Fact]
    public void EUStatusIsAskedUntilAnsweredThenKept()
    {
        Boot();
        Assert.Equal(AdManager.EUStat.Waiting, AdManager.Instance.GetUserEUStatus());
        Assert.Equal(1, Events("AdGDPR {isEU=False, error=Consent server unreachable}"));
        Time.timeScale = 20; // a minute in 90 frames
        Run("frames 91");
        Assert.Equal(2, Events("AdGDPR"));
        PlayerPrefs.SetInt("AdIsEU", 1);
        Assert.Equal(AdManager.EUStat.Yes, AdManager.Instance.GetUserEUStatus());
        Run("frames 91");
        Assert.Equal(2, Events("AdGDPR"));
        PlayerPrefs.SetInt("AdIsEU", 0);
        Assert.Equal(AdManager.EUStat.No, AdManager.Instance.GetUserEUStatus());
    }

    [Fact]
    public void RemoteConfigGivesValuesOrDefaultsAndNewValuesReachAdManager()
    {
        PlayerPrefs.SetInt("Energy", 0);
        Boot("{'AdCreateCounterMax': 3, 'Name': 'x', 'On': true, 'Rate': 0.5, 'ENERGY_NOTIFICATION': false}");
        Assert.Equal(("x", "d", true, 3, 7, 0.5f), (FirebaseHelper.GetString("Name", "d"), FirebaseHelper.GetString("None", "d"),
            FirebaseHelper.GetBool("On", false), FirebaseHelper.GetInt("AdCreateCounterMax", 1), FirebaseHelper.GetInt("None", 7), FirebaseHelper.GetFloat("Rate", 1f)));
        Assert.Equal(2, Pref("AdCreateCounter"));
        Remote("{'AdCreateCounterMax': 5}");
        FirebaseHelper.Fetch();
        Assert.Equal(1, Events("AdSettings {AD_CREATE_COUNTER_MAX=5"));
        // The counter keeps its distance to the slot.
        Assert.Equal(4, Pref("AdCreateCounter"));
        // Unity's remote settings: the energy notifications are off.
        Run("pause");
        Assert.DoesNotContain(AGNotificationManager.Notifications, n => n.Id == 400001);
    }

    [Fact]
    public void PauseSchedulesEnergyAndGachaNotificationsAndResumeCancelsThem()
    {
        PlayerPrefs.SetInt("Energy", 0);
        DateTime full = DateTime.Now.AddMinutes(100);
        GameUtils.SetPrefsDate("EnergyTime", DateTime.UtcNow);
        // The second free pack is due an hour after the start.
        PlayerPrefs.SetInt("freeGachasGiven", 1);
        // One left scheduled by the last session: a cold start cancels it.
        AGNotificationManager.Notify(301440, new Notification.Builder("SCCP", null).Build(), DateTime.Now.AddHours(1));
        PlayerPrefs.SetString("NotificationIDs", "301440");
        Boot();
        Assert.Empty(AGNotificationManager.Notifications);
        DateTime unlock = GachaManager.Instance.nextGachaTime;
        Run("pause");
        var ids = AGNotificationManager.Notifications.Select(n => n.Id).ToList();
        Assert.Equal(new[] { 400001, 400002, 500001 }.Concat(Enumerable.Range(500100, 11)), ids);
        Assert.Equal(ids, PlayerPrefs.GetString("NotificationIDs").SplitToInts(','));
        Assert.Equal((1, 1), (Events("PauseTimers"), Events("Pause {Notifications=14, appState=Fun")));
        Assert.InRange(Notif(400001).Time, full.AddSeconds(-1), full.AddSeconds(1));
        Assert.Equal(Notif(400001).Time.AddDays(1), Notif(400002).Time);
        Assert.Equal(("\u26a1 Energy is Full !!! \u26a1", "energy", "0"), (Notif(400002).Title, Notif(400002).Parameters["type"], Notif(400001).Parameters["param"]));
        Assert.Equal((unlock, "New Pack Arrived!"), (Notif(500001).Time, Notif(500001).Title));
        // Reminders at 17:30 from the unlock day on, the next day when the unlock is too close.
        DateTime at = unlock.Date.AddHours(17.5);
        if (unlock.AddMinutes(20) > at) at = at.AddDays(1);
        Assert.Equal((at, "Your New Pack Is Waiting!"), (Notif(500100).Time, Notif(500100).Title));
        Assert.Equal(at.AddDays(101), Notif(500110).Time);
        Run("resume");
        Assert.Empty(AGNotificationManager.Notifications);
    }

    [Fact]
    public void LockedElementsGetAnUnlockNotificationEachByLockMinutes()
    {
        Boot();
        var pic = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        foreach (int m in new[] { 60, 4320, 4320 })
            SlimeCreator.Instance.UnavailableElements.Add(new UnavailableElementData { lockMinutes = m, elemName = "Fluffy", elemPic = pic });
        Run("pause");
        // The hour lock is over two days after the first run; the two three-day locks share one id.
        var n = AGNotificationManager.Notifications.Single(x => x.Id < 400000);
        Assert.Equal((304320, "New Slime Unlocked !!!", "longlock", "4320"), (n.Id, n.Title, n.Parameters["type"], n.Parameters["param"]));
        Assert.InRange((n.Time - DateTime.Now.AddDays(1)).TotalSeconds, -5, 1);
    }

    [Fact]
    public void ATapIsActedOnOnceWhenTheGameIsReady()
    {
        // The app starts from a tapped gacha notification.
        AGNotificationManager.HostOpenedViaNotification(new Dictionary<string, string> { { "id", "500001" }, { "type", "gacha" }, { "param", "" }, { "uniqueID", "u1" } });
        Boot();
        Run("frames 10");
        // Held until the game is ready, then acted on.
        Assert.Equal(1, Events("LocalNotifClick {id=500001, type=gacha"));
        Assert.True(log.FindIndex(l => l.Contains("LocalNotifClick")) > log.FindIndex(l => l.Contains("AppStart {")));
        // A resume still reports the same launch tap: it is not acted on again.
        Run("pause", "resume", "frames 10");
        Assert.Equal(1, Events("LocalNotifClick"));
        Run("pause", "notification 400001 energy 0", "frames 30");
        Assert.True(QuestManager.Instance.IsActive);
        Assert.Equal(1, Events("QuestStartLevel {startFrom=Notification"));
        Run("pause", "resume", "frames 30");
        Assert.Equal(2, Events("LocalNotifClick"));
    }

    [Fact]
    public void AboutPanelShowsTheVersionAndTheProfileLinkByRemoteConfig()
    {
        Boot("{'InstagramLink': 'x'}");
        var panel = Actions.FindOrNull("AboutPanel");
        Run("tap AboutButton", "tap InstagramLink");
        Assert.Equal((true, false), (panel.activeSelf, Actions.FindOrNull("InstagramLink").activeSelf));
        Assert.Equal("Version: 3.7.0", Actions.FindOrNull("VersionNumber").GetComponent<UnityEngine.UI.Text>().text);
        Remote("{'InstagramLink': 'slimefan'}");
        FirebaseHelper.Fetch();
        panel.SetActive(false);
        Run("tap AboutButton", "tap InstagramLink");
        Assert.True(Actions.FindOrNull("InstagramLink").activeSelf);
        Assert.Equal((true, 1), (log.Contains("Open Instagram profile: slimefan"), Events("GotoInstagram")));
    }
}
