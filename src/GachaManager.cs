/*
 * Keeps the player's gacha packs: counts saved in PlayerPrefs, a timer that grants free packs,
 * buying with credits, and turning an opened pack into two prize cards. OnAppInit must run first,
 * and it acts only in Gacha economy mode. It builds the coin prize table and sets ready, and
 * Update does nothing until ready is set. Each frame Update grants a scheduled pack once its time
 * passes, schedules the next one when none is held, and pushes the count and countdown to
 * GachaInfoPanel. GachaOpenPanel calls GachaOpened, and FromNotification leads the player to that
 * panel.
 */
using fentetro.analytics;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using I2.Loc;
using User;
using fentetro.inappPurchasing;

public class GachaManager : MonoBehaviour
{
    protected static GachaManager instance;
    public static GachaManager Instance => instance;

    /// <summary>
    /// Local time at which the pending free pack becomes claimable; ScheduleFreeGacha and
    /// DebugSkipTimer also persist it in prefs under the same name.
    /// </summary>
    public DateTime nextGachaTime;

    protected bool ready;
    public bool Ready => ready;

    protected List<CoinPrize> coinPrizes;

    #region PlayerPrefsProperties

    public int freeGachasGiven
    {
        get { return PlayerPrefs.GetInt("freeGachasGiven", 0); }
        set { PlayerPrefs.SetInt("freeGachasGiven", value); }
    }

    public int boughtGachas
    {
        // Until the key is first written, the count of logged GachaBuy events serves as the
        // starting value.
        get { return PlayerPrefs.GetInt("boughtGachas", Slimer.GetEventCount("GachaBuy")); }
        set { PlayerPrefs.SetInt("boughtGachas", value); }
    }

    public int openedGachas
    {
        get { return PlayerPrefs.GetInt("openedGachas", 0); }
        set { PlayerPrefs.SetInt("openedGachas", value); }
    }

    public int gachaCount
    {
        get { return PlayerPrefs.GetInt("gachaCount", 0); }
        set
        {
            // Negative values are logged, reported and stored as 0; values above 2 are logged and
            // reported but stored as given. Every write also updates the home badge.
            if (value < 0)
            {
                Debug.LogError("Gacha number Too Low:" + value);
                value = 0;

                Slimer.AnalyticsEvent("Error", new Dictionary<string, object>
                {
                    {"type", "gachaCount"},
                    {"value", value.ToString()}
                });

            } else if (value > 2)
            {
                Debug.LogError("Gacha number exceeded:" + value);

                Slimer.AnalyticsEvent("Error", new Dictionary<string, object>
                {
                    {"type", "gachaCount"},
                    {"value", value.ToString()}
                });
            }
            PlayerPrefs.SetInt("gachaCount", value);
            Slimer.Instance.SetHomeGachaBadge(value);
        }
    }

    public bool pendingGacha
    {
        // Stored as 1 or 0; true means a free pack is scheduled for nextGachaTime but not yet
        // granted.
        get { return PlayerPrefs.GetInt("pendingGacha", 0) == 1; }
        set { PlayerPrefs.SetInt("pendingGacha", value ? 1 : 0 ); }
    }

    public int lastProtoDecoIndex
    {
	    // Number of the last opening whose first card was a proto or child; GachaOpened uses it to
	    // space those out.
	    get { return PlayerPrefs.GetInt("lastProtoDecoIndex", 0); }
	    set { PlayerPrefs.SetInt("lastProtoDecoIndex", value); }
    }
    #endregion

    public void Awake()
    {
        instance = this;
        Slimer.Instance.SetHomeGachaBadge(gachaCount);
    }

    public void OnAppInit()
    {
        if (Economics.EconomicsMode == Economics.Mode.Gacha)
        {
            // Editor-only check on two remote config values; it only logs and changes nothing.
            if (Application.isEditor && FirebaseHelper.GetFloat("GachaUnlockHour", 0) > FirebaseHelper.GetFloat("GachaNotificationHour", 1))
            {
                Debug.LogError("Make sure in RemoteConfig: GachaUnlockHour should be lower than GachaNotificationHour.");
            }
            int price = Economics.Instance.GachaPrice;

            // Coin amounts are fractions of the pack price rounded up, so each is at least 1 for a
            // positive price; a price of 100 gives 1, 2, 5, 10, 20, 50, 100, 150, 200 and 300. The
            // second numbers fall as the amounts rise. RandomCoinsPrize draws from this list.
            coinPrizes = new List<CoinPrize>
            {
                new CoinPrize(Mathf.CeilToInt(price * 0.01f), 25),
                new CoinPrize(Mathf.CeilToInt(price * 0.02f), 24),
                new CoinPrize(Mathf.CeilToInt(price * 0.05f), 23),
                new CoinPrize(Mathf.CeilToInt(price * 0.10f), 22),
                new CoinPrize(Mathf.CeilToInt(price * 0.20f), 21),
                new CoinPrize(Mathf.CeilToInt(price * 0.50f), 5),
                new CoinPrize(Mathf.CeilToInt(price * 1.00f), 4),
                new CoinPrize(Mathf.CeilToInt(price * 1.50f), 3),
                new CoinPrize(Mathf.CeilToInt(price * 2.00f), 2),
                new CoinPrize(Mathf.CeilToInt(price * 3.00f), 1),
            };

            Slimer.AnalyticsEvent("GachaSettings", new Dictionary<string, object>{ { "price", price } });

            // gacha machine
            ScheduleFreeGacha();

            // Set last, so Update's scheduling and countdown start only once the prize table
            // exists.
            ready = true;
        }
    }

    public void DebugSkipTimer()
    {
        // Only the time moves; if a pack is pending, Update grants it about five seconds later.
        nextGachaTime = DateTime.Now.AddSeconds(5);
        GameUtils.SetPrefsDate("nextGachaTime", nextGachaTime);
    }

    public void BuyGahca()
    {
        // Paid with credits; without enough, nothing is bought.
        int price = Economics.Instance.GachaPrice;
        if (Economics.Instance.Credits < price)
            return;
        Economics.Instance.AddCredits(-price, "gachaBuy", true);
        gachaCount++;
        boughtGachas++;
        PlayerPrefs.Save();
        Slimer.AnalyticsEvent("GachaBuy", new Dictionary<string, object>{ { "price", Economics.Instance.GachaPrice } });
        // The "buy" source lets the first bought pack favour a proto or deco.
        GachaOpenPanel.Instance.Show("buy");
    }

    public bool IsFirstGachaBuyAvailable()
    {
        // All five must hold: enough credits, no packs held, nothing bought before, album content
        // left and onboarding finished. GachaInfoPanel uses this to decide whether to point at the
        // zero-count panel.
        return Economics.Instance.Credits >= Economics.Instance.GachaPrice &&
               gachaCount <= 0 &&
               boughtGachas == 0 &&
               CreateData.Instance.AnythingLeftInAlbum() &&
               Slimer.Instance.GetOnboardState() == Slimer.OnboardState.Done;
    }

    public void Update()
    {
        if (!ready)
            return;

        // Computed before any change, so the countdown shown below uses this frame's target time.
        TimeSpan countdown = nextGachaTime - DateTime.Now;
        if (pendingGacha)
        {
            // The grant clears pending and saves at once, so a restart does not grant the same
            // pack twice.
            if (countdown.TotalSeconds <= 0)
            {
                gachaCount++;
                pendingGacha = false;
                PlayerPrefs.Save();
                Slimer.AnalyticsEvent("GachaReady", new Dictionary<string, object>{ { "freeGachasGiven", freeGachasGiven.ToString() } });
            }
        }
        else if (gachaCount == 0)
        {
            // Runs every frame while no pack is held or pending; it rereads the stored time and
            // acts only once that time has passed.
            ScheduleFreeGacha();
        }

        GachaInfoPanel.Instance.GachaCount = gachaCount;

        // The countdown shows only when no packs are held; with any pack held it is hidden.
        if (gachaCount == 0)
            GachaInfoPanel.Instance.ShowCountdown(countdown);
        else
            GachaInfoPanel.Instance.HideCountdown();
    }

    protected void ScheduleFreeGacha()
    {
        DateTime now = DateTime.Now;
        // With no stored time the default is now, so the very first call finds a pack due at once.
        nextGachaTime = GameUtils.GetPrefsDate("nextGachaTime", now);

        if (!pendingGacha && gachaCount == 0 && now >= nextGachaTime)
        {
            // For the first free pack the loaded time, already past, stays, so Update grants it on
            // the next frame. The second waits SecondGachaMinutes (default 60) from now. Later
            // ones wait for the next calendar day at GachaUnlockHour (default 6) local time:
            // scheduled at 22:30 it unlocks 7.5 hours later at 06:00, and scheduled at 03:00 it
            // waits 27 hours.
            if (freeGachasGiven == 1)
            {
                int minutes = FirebaseHelper.GetInt("SecondGachaMinutes", 60);
                nextGachaTime = now.AddMinutes(minutes);
            }
            else if (freeGachasGiven != 0)
            {
                nextGachaTime = now.Date.AddDays(1).AddHours(FirebaseHelper.GetInt("GachaUnlockHour", 6));
            }
            pendingGacha = true;

            Debug.Log("Next Gacha:" + nextGachaTime);
            GameUtils.SetPrefsDate("nextGachaTime", nextGachaTime);

            // Incremented after choosing the interval, so the count read above is the number of
            // free packs granted before this one.
            freeGachasGiven++;
            PlayerPrefs.Save();
            Slimer.AnalyticsEvent("GachaSchedule", new Dictionary<string, object>
            {
                { "unlockTime", nextGachaTime.ToString("HH:mm:ss") },
                { "intervalSeconds", (nextGachaTime - now).TotalSeconds.ToString() },
                { "freeGachasGiven", freeGachasGiven.ToString() }
            });
        }
    }

    public void GachaOpened(AlbumCard card1, AlbumCard card2, string source = "")
    {
        // Incremented first, so the very first opening sees 1.
        openedGachas++;

        CreateElement element1_ = null;
        // The first opening tries for a proto, then a child. Later openings try for a proto or
        // child once three openings have passed since the last one; last at opening 4 makes
        // opening 7 eligible. They also try on the first bought pack opened from the buy source. A
        // null result at any step falls through to the wider search that also allows colors.
        if (openedGachas <= 1)
        {
            element1_ = CreateData.Instance.RandomAlbumUnlock(CreateElement.ElemType.proto);
            if (element1_ == null)
            {
                element1_ = CreateData.Instance.RandomAlbumUnlock(CreateElement.ElemType.child);
            }
        }
        else if (openedGachas >= lastProtoDecoIndex + 3 ||
                 (source == "buy" && boughtGachas == 1))
        {
            element1_ = CreateData.Instance.RandomAlbumUnlock(CreateElement.ElemType.proto, CreateElement.ElemType.child);
        }
        if (element1_ == null)
        {
            element1_ = CreateData.Instance.RandomAlbumUnlock(CreateElement.ElemType.proto, CreateElement.ElemType.child, CreateElement.ElemType.color);
        }

        // Coins from both cards are summed and credited in a single call.
        int credits = 0;
        if (element1_ != null)
        {
            card1.Set(element1_);
            // Only a proto or child on the first card resets the spacing counter; colors do not.
            if (element1_.Type == CreateElement.ElemType.proto || element1_.Type == CreateElement.ElemType.child)
            {
	            lastProtoDecoIndex = openedGachas;
            }
        }
        else
        {
            int prize = RandomCoinsPrize();
            card1.SetCoins(prize);
            credits += prize;
        }

        CreateElement element2_ = null;
        // The second card has an even chance of trying for a color; otherwise, or when no color is
        // left, it becomes coins.
        if (UnityEngine.Random.value > .5f)
        {
            element2_ = CreateData.Instance.RandomAlbumUnlock(CreateElement.ElemType.color);
        }
        if (element2_ != null)
        {
            card2.Set(element2_);
        }
        else
        {
            int prize = RandomCoinsPrize();
            card2.SetCoins(prize);
            credits += prize;
        }

        if (credits > 0)
        {
            Economics.Instance.AddCredits(credits, "gachaPrize", false);
        }

        gachaCount--;
        PlayerPrefs.Save();

        Slimer.AnalyticsEvent("GachaOpen", new Dictionary<string, object>
        {
            { "source", source },
            { "card1type", (card1.Element == null) ? "credits" : card1.Element.Type.ToString() },
            { "card1data", (card1.Element == null) ? card1.Coins.ToString() : card1.Element.name },
            { "card2type", (card2.Element == null) ? "credits" : card2.Element.Type.ToString() },
            { "card2data", (card2.Element == null) ? card2.Coins.ToString() : card2.Element.name },
            { "credits" , credits}
        }, credits);

    }


    protected int RandomCoinsPrize()
    {
        // Needs coinPrizes, which OnAppInit builds.
        return WeightedRandomization.Choose(coinPrizes).p;
    }

    public void FromNotification()
    {
        StartCoroutine(FromNotificationCR());
    }

    protected IEnumerator FromNotificationCR()
    {
        var slimer = Slimer.Instance;

        slimer.BusyPanelShow(false);

        // The enumerator is stepped by hand, one step per frame, so whatever it yields is not
        // waited on as a Unity yield instruction.
        var cr = slimer.FinalizeAllActivities();
        while (cr.MoveNext())
            yield return null;

        slimer.ShowSlimeSelection();

        SlimeGallery.Instance.ChangeGroup(SlimeGallery.Group.Album);

        yield return null;

        // extra wait because of panel show/hide delays
        yield return null;

        // Opens the pack screen only if a pack is held after the waits; the busy panel is hidden
        // either way.
        if (gachaCount > 0)
        {
            GachaOpenPanel.Instance.Show("notification");
        }

        slimer.BusyPanelHide();
    }
}
