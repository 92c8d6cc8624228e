/*
 * Decides whether an ad may be shown for each app flow, which network shows it, and keeps the
 * banner state. Awake maps each AdFlow to an interstitial, rewarded or banner type. Start builds
 * the network list and reads limits through InitAds, which runs again on remote config updates and
 * on resume. Callers use IsAvailable to probe and ShowIfAvailable to commit. Both go through
 * GetNetworkIfAvailable, which applies global rejections, picks a ready network, then gates by
 * flow counters kept in PlayerPrefs or by the rewarded time budget. Banner requests only set
 * flags, and Update reconciles them about once a second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Firebase.RemoteConfig;
using UnityEngine;

/// <summary>
/// Flags for one ad type; AdmobAds keeps one per AdType, and its banner load callbacks set isReady.
/// </summary>
internal class AdData
{
    public bool isReady;
    public bool didClose;
    public bool isVisible;

    public AdData()
    {
        isReady = false;
        isVisible = false;
        didClose = false;
    }
}

public class AdManager : MonoBehaviour
{
    /// <summary>
    /// Result of GetUserEUStatus: Waiting until the GDPR check has stored an answer in PlayerPrefs.
    /// </summary>
    public enum EUStat
    {
        Waiting,
        No,
        Yes
    }

    private const string AD_IS_EU_KEY = "AdIsEU";

    /// <summary>
    /// When true, GetNetworkIfAvailable skips IsAdAllowed and the create, change and fun counters,
    /// and rotates networks through debugNetCounter.
    /// </summary>
    public static readonly bool DEBUG_ADS_FORCE_SHOW = false;
    private int debugNetCounter;

    private const string AD_CHANGE_COUNTER_KEYNAME = "AdChangeCounter";
    private const string AD_CREATE_COUNTER_KEYNAME = "AdCreateCounter";
    private const string AD_FUN_COUNTER_KEYNAME = "AdFunCounter";
    private static AdManager instance;
    /// <summary>
    /// Cycle lengths of the persisted counters: an ad becomes eligible once a counter reaches max -
    /// 1.
    /// </summary>
    private int AdCreateCounterMax;
    private int AdChangeCounterMax;
    private int AdFunCounterMax;
    /// <summary>
    /// Extra actions a user within 8 hours of first run gets before the first ad of a counter; set
    /// to 0 for other users.
    /// </summary>
    private int AdCreateBeforeAd;
    private int AdChangeBeforeAd;
    private int AdFunBeforeAd;
    /// <summary>
    /// Minimum gap between non-rewarded ads, converted to minutes from the AdDelaySeconds config
    /// value.
    /// </summary>
    private float AdDelayMinutes;
    private float AdInitialDelayMinutes;
    private int AdRewardedPerPeriod;
    private float AdRewardedPeriodMinutes;
    private int AdBannerMinHours;
    private float lastBannerUpdateTime;
    private bool AdIgnoreCancels = true;
    private bool AdBannerShowPlay = true;

    public static AdManager Instance
    {
        get { return instance; }
    }

    /// <summary>
    /// Filled in Awake; every flow passed to the indexers below must have an entry here, or the
    /// dictionary lookup throws.
    /// </summary>
    private Dictionary<AdFlow, AdType> FlowToType;
    private List<IAdNetwork> networks;
    /// <summary>
    /// Per-network weights, the same length as networks and indexed with it, refreshed from config
    /// on every selection.
    /// </summary>
    private float[] AdProbs;

    /// <summary>
    /// Compared with Time.time in RequestAdRewarded; rewarded ads are refused before this time.
    /// </summary>
    private float nextAllowedRewardedTime = 0f;

    /// <summary>
    /// Start of the non-rewarded spacing window; Start seeds it and ShowIfAvailable resets it to
    /// now.
    /// </summary>
    private DateTime lastAdTime;
    /// <summary>
    /// Banner state: bannerRequested is what callers want, activeBannerNet is the banner on screen,
    /// UpdateBannerView reconciles the two, and bannerFlow remembers which flow asked.
    /// </summary>
    private IAdNetwork activeBannerNet;
    private bool bannerRequested;
    private AdFlow bannerFlow;
    protected bool isPlayingAd;

    /// <summary>
    /// Registers the singleton and starts the GDPR check; a second instance logs an error and
    /// returns without replacing the first.
    /// </summary>
    private void Awake()
    {
        if (instance != null)
        {
            Debug.LogError("Multiple AdManager objects found in: " + name);
            return;
        }

        instance = this;

        InitEUStatus();

        // The mapped type chooses the gating path in GetNetworkIfAvailable and the AdShow event
        // names, so a new AdFlow needs an entry here.
        this.FlowToType = new Dictionary<AdFlow, AdType>();
        this.FlowToType.Add(AdFlow.Change, AdType.Interstitial);
        this.FlowToType.Add(AdFlow.Create, AdType.Interstitial);
        this.FlowToType.Add(AdFlow.Quest, AdType.Interstitial);
        this.FlowToType.Add(AdFlow.Colorize, AdType.Interstitial);
        this.FlowToType.Add(AdFlow.Greenscreen, AdType.Interstitial);
        this.FlowToType.Add(AdFlow.BuySlime, AdType.Rewarded);
        this.FlowToType.Add(AdFlow.Guess, AdType.Rewarded);
        this.FlowToType.Add(AdFlow.GetEnergy, AdType.Rewarded);
        this.FlowToType.Add(AdFlow.GetEnergyBackup, AdType.Interstitial);
        this.FlowToType.Add(AdFlow.PlaySlime, AdType.Banner);
        this.FlowToType.Add(AdFlow.BuyCoins, AdType.Rewarded);
    }

    /// <summary>
    /// Height of the banner on screen, or 0 when no banner is active, so layout reserves space only
    /// while one shows.
    /// </summary>
    public static int BannerHeight
    {
        get
        {
            if (instance != null && instance.activeBannerNet != null)
            {
                return instance.activeBannerNet.BannerHeight();
            }
            return 0;
        }
    }

    public bool IsPlayingAd
    {
        get { return isPlayingAd; }
    }

    private void Start()
    {
        var s = Slimer.Instance;
        bool firstRun = s.IsFirstRun;

        networks = new List<IAdNetwork>();

        networks.Add(new UnityAds());

        // AdProbs must match networks in length because GetNetworkIfAvailable indexes both with
        // the same i.
        AdProbs = new float[networks.Count];

        // Remote config refreshes rerun InitAds; OnDestroy unsubscribes so the static event stops
        // calling this manager.
        FirebaseHelper.RemoteConfigUpdateAction += RemoteSettingsUpdated;
        if (DEBUG_ADS_FORCE_SHOW)
        {
            DebugPanel.ShowDevAlert("DEBUG_ADS_FORCE_SHOW");
        }

        // InitAds must run first because lastAdTime uses its delays. Backdating by AdDelayMinutes
        // minus the initial delay lets the first ad come after AdInitialDelayMinutes. For a new
        // user the offset is 0.333 - 1.25 = -0.917 minutes, so the 1.25-minute gap is reached
        // about 20 seconds from now. Other users get -1.25 and may see an ad at once.
        InitAds();
        lastAdTime = DateTime.UtcNow.AddMinutes(this.AdInitialDelayMinutes - this.AdDelayMinutes);

        if (Application.isEditor)
        {
            // Tweak para depurar
            lastAdTime = lastAdTime.AddMinutes(-5);
        }
    }

    private void OnDestroy()
    {
        FirebaseHelper.RemoteConfigUpdateAction -= RemoteSettingsUpdated;
    }

    /// <summary>
    /// Polls the banner about once a second with failure events off, so a banner that never loads
    /// does not send an AdNotReady event each second.
    /// </summary>
    public void Update()
    {
        if (Time.time - lastBannerUpdateTime > 1f)
        {
            this.UpdateBannerView(false);
            lastBannerUpdateTime = Time.time;
        }
    }
    
    /// <summary>
    /// When a banner is requested and none is shown, it asks GetNetworkIfAvailable without spending
    /// counters and adopts a ready network. A shown banner is hidden and cleared when its network
    /// stops reporting ready or when Hide has cleared the request. Panels resize after every change
    /// so the layout follows BannerHeight.
    /// </summary>
    public void UpdateBannerView(bool sendFailureEvents = true)
    {
        bool needToCloseBanner = false;
        if (bannerRequested)
        {
            if (activeBannerNet == null)
            {
                // Needs to request banner
                IAdNetwork net = this.GetNetworkIfAvailable(bannerFlow, false, sendFailureEvents);
                if (net != null)
                {
                    // Banner is ready.
                    AdShowEvent(bannerFlow, net);
                    activeBannerNet = net;
                    Slimer.Instance.ResizePanels();
                }
            }
            else
            {
                if (!activeBannerNet.IsReady(AdType.Banner))
                {
                    // Banner was active, but inactivated
                    needToCloseBanner = true;
                }
            }
        }
        else
        {
            if (!bannerRequested && activeBannerNet != null)
            {
                needToCloseBanner = true;
            }
        }

        if (needToCloseBanner)
        {
            activeBannerNet.Hide();
            activeBannerNet = null;
            Slimer.Instance.ResizePanels();
        }
    }

    /// <summary>
    /// Logs each shown ad twice: an AdShow event with placement as a parameter, and an event whose
    /// name includes the type, such as AdShowInterstitial. Both carry the flow and network name.
    /// </summary>
    private void AdShowEvent(AdFlow flow, IAdNetwork net)
    {
        var type = this.FlowToType[flow];

        // Antes de Agosto 2018
        var eventName = "AdShow";
        var eventParams = new Dictionary<string, object>();
        eventParams.Add("placement", type.ToString());
        eventParams.Add("flow", flow.ToString());
        eventParams.Add("network", net.GetName());
        Slimer.AnalyticsEvent(eventName, eventParams);

        // Desde Agosto 2018
        eventName = "AdShow" + type.ToString();
        eventParams = new Dictionary<string, object>();
        eventParams.Add("flow", flow.ToString());
        eventParams.Add("network", net.GetName());
        Slimer.AnalyticsEvent(eventName, eventParams);
    }

    /// <summary>
    /// Config update handler: reloads every limit, then reports the values in effect as an
    /// AdSettings event.
    /// </summary>
    public void RemoteSettingsUpdated()
    {
        this.InitAds();

        var eventName = "AdSettings";
        var eventParams = new Dictionary<string, object>();
        eventParams.Add("AD_CREATE_COUNTER_MAX", this.AdCreateCounterMax.ToString());
        eventParams.Add("AD_CHANGE_COUNTER_MAX", this.AdChangeCounterMax.ToString());
        eventParams.Add("AD_FUN_COUNTER_MAX", this.AdFunCounterMax.ToString());
        eventParams.Add("AD_IGNORE_CANCELS", this.AdIgnoreCancels.ToString());
        eventParams.Add("AD_SHOW_PLAY_BANNER", this.AdBannerShowPlay.ToString());
        eventParams.Add("AD_BANNER_MIN_HOURS", this.AdBannerMinHours.ToString());
        eventParams.Add("AD_REWARDED_PER_PERIOD", this.AdRewardedPerPeriod.ToString());
        eventParams.Add("AD_REWARDED_PERIOD_MINUTES", this.AdRewardedPeriodMinutes.ToString());
        Slimer.AnalyticsEvent(eventName, eventParams);
    }

    /// <summary>
    /// On resume InitAds reloads config and may reset counters after a long absence; on pause the
    /// time is saved for that check. Every network is told in both cases.
    /// </summary>
    private void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus == false)
        {
            this.InitAds();
        }
        else
        {
            // The time away that InitAds checks for the four-hour reset counts from here.
            GameUtils.SetPrefsDate("lastSessionTime", DateTime.UtcNow);
        }

        // networks is built in Start, so it can still be null here.
        if (networks != null)
        {
            foreach (var net in networks)
            {
                net.OnApplicationPause(pauseStatus);
            }
        }
    }

    /// <summary>
    /// Reads a counter's max from config. When the max changes after an earlier read, it shifts the
    /// stored counter by the same amount, so the distance to the trigger (max - 1) stays the same.
    /// Example: with oldMax 3 and counter 1, one more step is needed; a new max of 5 moves the
    /// counter to 3, which again needs one step to reach 4. On the first read oldMax is 0, so
    /// nothing shifts.
    /// </summary>
    protected void ReadMaxAndFixCounter(ref int max, string maxKey, int maxDef, string counterKey)
    {
        int oldMax = max;
        max = FirebaseHelper.GetInt(maxKey, maxDef);
        if (oldMax != 0 && oldMax != max && PlayerPrefs.HasKey(counterKey))
        {
            // Tweak for enable immediate counter change
            PlayerPrefs.SetInt(counterKey, PlayerPrefs.GetInt(counterKey) + (max-oldMax));
        }
    }

    /// <summary>
    /// Loads all limits from config with defaults and sets values by user age, then may reset the
    /// three persisted counters. countryInstallHours is the time since firstRunTime. Users within 8
    /// hours of first run get the D1 free-action counts and a 20-second initial delay; all other
    /// users get neither.
    /// </summary>
    public void InitAds()
    {
        double countryInstallHours = (DateTime.UtcNow - Slimer.Instance.firstRunTime).TotalHours;
        this.ReadMaxAndFixCounter(ref AdCreateCounterMax, "AdCreateCounterMax", 3, AD_CREATE_COUNTER_KEYNAME);
        this.ReadMaxAndFixCounter(ref AdChangeCounterMax, "AdChangeCounterMax", 4, AD_CHANGE_COUNTER_KEYNAME);
        this.ReadMaxAndFixCounter(ref AdFunCounterMax, "AdFunCounterMax", 3, AD_FUN_COUNTER_KEYNAME);
        this.AdIgnoreCancels = FirebaseHelper.GetBool("AdIgnoreCancels", true);
        this.AdBannerShowPlay = FirebaseHelper.GetBool("AdBannerShowPlay", true);
        this.AdBannerMinHours = FirebaseHelper.GetInt("AdBannerMinHours", 12);
        this.AdRewardedPerPeriod = FirebaseHelper.GetInt("AdRewardedPerPeriod", 2);
        this.AdRewardedPeriodMinutes = FirebaseHelper.GetFloat("AdRewardedPeriodMinutes", 20f);
        // RequestAdRewarded divides the period by this count to get the spacing between rewarded
        // ads.
        if ( AdRewardedPerPeriod == 0)
        {
            AdRewardedPerPeriod = 1;
            Debug.LogError("AD_REWARDED_PER_PERIOD can't be 0.  Changed to 1.");
        }

        // The config value is in seconds; the default of 75 seconds becomes 1.25 minutes.
        AdDelayMinutes = FirebaseHelper.GetFloat("AdDelaySeconds", 75 /*75 seconds*/) / 60f;

        if (countryInstallHours <= 8.0)
        {
            //New user ?
            this.AdCreateBeforeAd = FirebaseHelper.GetInt("AdD1CreateBeforeAd", 1);
            this.AdChangeBeforeAd = FirebaseHelper.GetInt("AdD1ChangeBeforeAd", 2);
            this.AdFunBeforeAd = FirebaseHelper.GetInt("AdD1FunBeforeAd", 1);
            this.AdInitialDelayMinutes = 0.33333334f;
        }
        else
        {
            this.AdCreateBeforeAd = 0;
            this.AdChangeBeforeAd = 0;
            this.AdFunBeforeAd = 0;
            this.AdInitialDelayMinutes = 0f;
        }

        // Reset contadores si es la primera de la sesion y han pasado 4 horas...
        double totalElapsed = DateTime.UtcNow.Subtract(GameUtils.GetPrefsDate("lastSessionTime", DateTime.UtcNow)).TotalHours;
        
        // Seeds the counters when none exist or after more than 4 hours away, so that the BeforeAd
        // actions pass before the first ad. A missing lastSessionTime reads as now, which gives 0
        // hours. Example: a create max of 3 with a D1 value of 1 gives 3 - 2 = 1. The trigger is
        // 2, so the first create passes and the second can show an ad. With BeforeAd 0 the counter
        // starts at 2 and the first create is already eligible.
        if ( !PlayerPrefs.HasKey(AD_CREATE_COUNTER_KEYNAME)  || ( totalElapsed > 4f) )
        {
            PlayerPrefs.SetInt(AD_CREATE_COUNTER_KEYNAME, AdCreateCounterMax - (this.AdCreateBeforeAd + 1));
            PlayerPrefs.SetInt(AD_CHANGE_COUNTER_KEYNAME, AdChangeCounterMax - (this.AdChangeBeforeAd + 1));
            PlayerPrefs.SetInt(AD_FUN_COUNTER_KEYNAME, AdFunCounterMax - (this.AdFunBeforeAd + 1));
        }
    }

    /// <summary>
    /// An ad is eligible once the counter reaches max - 1. With modifyCounters the counter advances
    /// and wraps to 0 at max. The exception is when it is eligible but no network is ready: the
    /// counter is then held so eligibility carries over to the next try. Example with max 4:
    /// counters 0, 1 and 2 refuse and advance, and 3 allows and wraps to 0, giving one ad per four
    /// changes.
    /// </summary>
    private bool RequestAdChange(bool modifyCounters, IAdNetwork readyNet)
    {
        if (DEBUG_ADS_FORCE_SHOW)
        {
            return true;
        }

        int counter = PlayerPrefs.GetInt(AD_CHANGE_COUNTER_KEYNAME, 0);
        bool firstAllowed = counter >= AdChangeCounterMax - 1;

        if (modifyCounters)
        {
            if (firstAllowed && readyNet==null)
            {
                // Ignore if no ad and first allowed to show ad
            }
            else
            {
                counter++;
                if (counter >= AdChangeCounterMax)
                {
                    counter = 0;
                }

                PlayerPrefs.SetInt(AD_CHANGE_COUNTER_KEYNAME, counter);
            }
        }

        return firstAllowed;
    }

    /// <summary>
    /// Same gate as RequestAdChange, applied to the create counter, which Cancel and RequestAdQuest
    /// also change.
    /// </summary>
    private bool RequestAdCreate(bool modifyCounters, IAdNetwork readyNet)
    {
        if (DEBUG_ADS_FORCE_SHOW)
        {
            return true;
        }

        int counter = PlayerPrefs.GetInt(AD_CREATE_COUNTER_KEYNAME, 0);
        bool firstAllowed = counter >= AdCreateCounterMax - 1;

        if (modifyCounters)
        {
            if (firstAllowed && readyNet == null)
            {
                // Ignore if no ad and first allowed to show ad
            }
            else
            {
                counter++;
                if (counter >= AdCreateCounterMax)
                {
                    counter = 0;
                }

                PlayerPrefs.SetInt(AD_CREATE_COUNTER_KEYNAME, counter);
            }
        }

        return firstAllowed;
    }

    /// <summary>
    /// Same gate as RequestAdChange, applied to one counter shared by the Colorize and Greenscreen
    /// flows.
    /// </summary>
    private bool RequestAdFun(bool modifyCounters, IAdNetwork readyNet)
    {
        if (DEBUG_ADS_FORCE_SHOW)
        {
            return true;
        }

        int counter = PlayerPrefs.GetInt(AD_FUN_COUNTER_KEYNAME, 0);
        bool firstAllowed = counter >= AdFunCounterMax - 1;

        if (modifyCounters)
        {
            if (firstAllowed && readyNet == null)
            {
                // Ignore if no ad and first allowed to show ad
            }
            else
            {
                counter++;
                if (counter >= AdFunCounterMax)
                {
                    counter = 0;
                }

                PlayerPrefs.SetInt(AD_FUN_COUNTER_KEYNAME, counter);
            }
        }

        return firstAllowed;
    }

    /// <summary>
    /// Uses a time budget instead of a counter: at most AdRewardedPerPeriod ads per
    /// AdRewardedPeriodMinutes, spaced by period / count. The stored time is clamped to one period
    /// ago, so idle time builds at most one period of credit. Example with 20 minutes and 2 ads:
    /// after a long idle the base is now - 20, the gap of 20 exceeds 10, and committing stores now
    /// - 10. A second ad passes as soon as time moves on; the next waits about 10 minutes.
    /// </summary>
    private bool RequestAdRewarded(bool modifyCounters, IAdNetwork readyNet)
    {
        // Returning before any prefs write leaves the budget unspent when no network is ready.
        if (readyNet == null)
        {
            // Avoid counter progress when no ad...
            return false;
        }
        if (Time.time < this.nextAllowedRewardedTime)
        {
            // Rewarded time is from last user action, not last ad force....
            return false;
        }

        DateTime now = DateTime.UtcNow;
        DateTime oldest = now.AddMinutes(-this.AdRewardedPeriodMinutes);
        DateTime lastTime = GameUtils.GetPrefsDate("AdRewardedLastTime", oldest);
        if (lastTime < oldest)
        {
            // Can't be too old , option may expire
            lastTime = oldest;
        }

        Debug.Log(">>>>>>>>>>>> TotalMinutes: " + (now - lastTime).TotalMinutes);

        if ((now - lastTime).TotalMinutes > this.AdRewardedPeriodMinutes / this.AdRewardedPerPeriod)
        {
            if (modifyCounters)
            {
                // Advancing by one spacing instead of setting now keeps any leftover credit for
                // the next ad.
                lastTime = lastTime.AddMinutes(this.AdRewardedPeriodMinutes / this.AdRewardedPerPeriod);
                GameUtils.SetPrefsDate("AdRewardedLastTime", lastTime);
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Quest ads share the create counter. Below display level 4, readyNet is nulled, so the
    /// counter still advances but an eligible counter is held instead of consumed, and false stops
    /// the ad.
    /// </summary>
    private bool RequestAdQuest(bool modifyCounters, IAdNetwork readyNet)
    {
        if (QuestManager.Instance.GetCurrentDisplayLevel() < 4)
        {
            // Ignore force quest counter and use create counter to not show a new ad.
            readyNet = null;
            this.RequestAdCreate(modifyCounters, readyNet);
            return false;
        }
        else
        {
            return RequestAdCreate(modifyCounters, readyNet);
        }
    }

    /// <summary>
    /// With AdIgnoreCancels, a cancelled create gives back one counter step, so the abandoned
    /// action does not bring the ad closer. A counter at 0 becomes -1 and needs one extra step;
    /// other flows are not affected.
    /// </summary>
    public void Cancel(AdFlow flow)
    {
        if (this.AdIgnoreCancels && flow == AdFlow.Create)
        {
            var counter = PlayerPrefs.GetInt(AD_CREATE_COUNTER_KEYNAME, 0);
            counter -= 1;
            PlayerPrefs.SetInt(AD_CREATE_COUNTER_KEYNAME, counter);
        }
    }

    /// <summary>
    /// Global checks run before the network and counter logic. BuyCoins ignores the NoAds purchase,
    /// and the play banner depends on the first installed version and on config. Rewarded flows and
    /// GetEnergyBackup skip the spacing. Every other flow needs AdDelayMinutes since lastAdTime, or
    /// 0.1 minute (6 seconds) in the editor.
    /// </summary>
    private bool IsAdAllowed(AdFlow flow, bool performChanges)
    {
        // Immediate rejections
        if (flow == AdFlow.BuyCoins)
        {
            // Nunca limitar este tipo de banners
        }
        else
        {
            if (IAPManager.Instance.NoAds)
            {
                return false;
            }
        }

        if (flow == AdFlow.PlaySlime)
        {
            if (Slimer.Instance.IsFirstVersionBefore("3.6.0"))
                return false;
            return AdBannerShowPlay;
        }

        if (this.FlowToType[flow] == AdType.Rewarded || flow == AdFlow.GetEnergyBackup)
        {
            // Rewarded or alternative "GetEnergyBackup" are always allowed
            return true;
        }

        if (Application.isEditor)
        {
            return (DateTime.UtcNow - lastAdTime).TotalMinutes >= 0.1f;
        }

        return (DateTime.UtcNow - lastAdTime).TotalMinutes >= AdDelayMinutes;
    }

    /// <summary>
    /// The single decision point for IsAvailable, ShowIfAvailable and the banner poll. It rejects
    /// through IsAdAllowed, picks a ready network, then applies the flow's gate. performChanges
    /// decides whether counters and the rewarded budget are spent, so a call with false leaves them
    /// unchanged. It returns null when the flow is refused or nothing is ready, and logs AdNotReady
    /// only when the gates passed but no network was ready.
    /// </summary>
    private IAdNetwork GetNetworkIfAvailable(AdFlow flow, bool performChanges, bool sendFailureEvents = true)
    {
        AdType adType = this.FlowToType[flow];

        // Checks to ignore...
        if (!DEBUG_ADS_FORCE_SHOW)
        {
            if (!IsAdAllowed(flow, performChanges))
            {
                return null;
            }
        }

        // Get ready Net
        IAdNetwork readyNet = null;
        // Weighted pick: rand, drawn from 0 to 100, walks the enabled weights and subtracts each
        // weight it misses. Example with weights 30 and 50 and rand 60: 60 > 30 leaves 30, which
        // is <= 50, so the second network is tried. The first weight hit ends the walk whether or
        // not that network is ready.
        var rand = UnityEngine.Random.Range(0f, 100f);
        // Sort by priority and prob
        for (int i=0; i < networks.Count; i++)
        {
            // Weights come from AdProb_ plus the network name, default 100; because rand never
            // exceeds 100, an unconfigured network is always hit when the walk reaches it.
            AdProbs[i] = FirebaseHelper.GetFloat("AdProb_" + networks[i].GetName(), 100f);
        }

        for (int i = 1; i < networks.Count; i++)
        {
            if (AdProbs[i] > 0)
            {
                // Enabled only...
                if (rand <= AdProbs[i])
                {
                    // Only if allow check or dont allow but next is 0 or lower
                    if (networks[i].IsReady(adType))
                    {
                        readyNet = networks[i];
                        break;
                    }
                    break;
                }
                rand -= Mathf.Max(AdProbs[i], 0);
            }
        }
        
        if (DEBUG_ADS_FORCE_SHOW)
        {
            // Force change order
            if (networks[debugNetCounter].IsReady(adType))
            {
                readyNet = networks[debugNetCounter];
            }

            debugNetCounter = (debugNetCounter + 1) % networks.Count;
        }

        // Fallback when the weighted pick found nothing: the first ready network in list order,
        // skipping weights below -0.1. A weight of 0 therefore removes a network from the draw but
        // not from this pass.
        if (readyNet == null)
        {
            // Forced, in order... Skip disabled (probs < 0)
            for (int i = 0; i < networks.Count; i++)
            {
                if (AdProbs[i] >= -0.1f)
                {
                    var net = this.networks[i];
                    if (net.IsReady(adType))
                    {
                        readyNet = net;
                        break;
                    }
                }
            }
        }

        // Adapt to counters...
        if (flow == AdFlow.Create)
        {
            // The flow gates run after the network choice because the counter methods behave
            // differently when no network is ready.
            if (!RequestAdCreate(performChanges, readyNet))
            {
                // Active counter is below limit
                return null;
            }
        }

        if (flow == AdFlow.Change)
        {
            if (!RequestAdChange(performChanges, readyNet))
            {
                // Active counter is below limit
                return null;
            }
        }

        if (flow == AdFlow.Colorize || flow == AdFlow.Greenscreen)
        {
            if (!RequestAdFun(performChanges, readyNet))
            {
                // Active counter is below limit
                return null;
            }
        }

        if (flow == AdFlow.Quest)
        {
            if (!RequestAdQuest(performChanges, readyNet))
            {
                // Active counter is below limit
                return null;
            }
        }

        // GetEnergyBackup maps to an interstitial but spends the rewarded time budget.
        if (flow == AdFlow.GetEnergyBackup || adType == AdType.Rewarded)
        {
            if (!RequestAdRewarded(performChanges, readyNet))
            {
                // Active counter is below limit
                return null;
            }
        }

        if (readyNet == null && sendFailureEvents)
        {
            var eventName = "AdNotReady";
            var eventParams = new Dictionary<string, object>();
            eventParams.Add("placement", this.FlowToType[flow].ToString());
            eventParams.Add("flow", flow.ToString());
            Slimer.AnalyticsEvent(eventName, eventParams);
        }

        return readyNet;
    }

    /// <summary>
    /// Probe only: performChanges is false, so no counter or budget moves, though AdNotReady can
    /// still be logged.
    /// </summary>
    public bool IsAvailable(AdFlow flow)
    {
        return GetNetworkIfAvailable(flow, false) != null;
    }

    /// <summary>
    /// For banners, the request is only recorded: after the notch or safe-area check, the
    /// install-age check and IsAdAllowed, the flags are set. UpdateBannerView then shows the banner
    /// now or on a later poll, and the method returns true either way. Other types spend counters
    /// through GetNetworkIfAvailable. On success the method disables slime graphics, sets
    /// isPlayingAd, logs the show, restarts the spacing clock and fades the music.
    /// </summary>
    public bool ShowIfAvailable(AdFlow flow,
        Action actionOk = null,
        Action actionError = null,
        Action actionSkip = null)
    {
        // No request...
        if (actionOk == null)
        {
            actionOk = () => { };
        }

        AdType type = this.FlowToType[flow];
        if (type == AdType.Banner)
        {
            if (!DEBUG_ADS_FORCE_SHOW)
            {
                if (AndroidUtils.IsNotch || Screen.safeArea.yMin > 0 || ResizeBySafeAreaTop.DEBUG)
                {
                    Debug.Log("Still ignoring banner in notch device.");
                    return false;
                }
                // Install-age gate: with the default of 12, no banner is shown in the first 12
                // hours after firstRunTime.
                if ((DateTime.UtcNow - Slimer.Instance.firstRunTime).TotalHours < AdBannerMinHours)
                {
                    return false;
                }
            }

            if (!IsAdAllowed(flow, false))
            {
                return false;
            }

            this.bannerFlow = flow;
            bannerRequested = true;
            UpdateBannerView();
            return true; // Fire and forget
        }

        var network = GetNetworkIfAvailable(flow, true);

        // No ad ready...
        if (network == null)
        {
            return false;
        }

        // Play ad...
        Slimer.Instance.DisableSlimeGraphics();

        isPlayingAd = true;
        AdShowEvent(flow, network);

        lastAdTime = DateTime.UtcNow; // Start counter at EXIT of ad

        // Fade Music...
        MusicManager.Instance.FadeTo("", 0, 0.5f);

        return true;
    }

    /// <summary>
    /// Clears the banner request; UpdateBannerView then hides and clears any active banner right
    /// away.
    /// </summary>
    public void Hide()
    {
        bannerRequested = false;
        UpdateBannerView();
    }

    #region GDPR
    /// <summary>
    /// Started by InitEUStatus's callback after a failed check; retries every 60 seconds until a
    /// check succeeds.
    /// </summary>
    private IEnumerator DelayedRetryInitEUStatusCR()
    {
        yield return new WaitForSeconds(60f);
        InitEUStatus();
    }

    /// <summary>
    /// Runs only while the key is missing; the stored 1 or 0 is what GetUserEUStatus and the ad
    /// request builders read. An error leaves the key unset, so the status stays Waiting and a
    /// retry is scheduled.
    /// </summary>
    private void InitEUStatus()
    {
        // Init EU status and make stuff
        if (!PlayerPrefs.HasKey(AD_IS_EU_KEY))
        {
            var instance = this.gameObject.GetComponent<AdManager>();
            GDPRValidation.GDPRStatusCheck(instance, "pub-0000000000000000", (isEU, error) =>
            {
                // result is true if a UE user
                var eventName = "AdGDPR";
                var eventParams = new Dictionary<string, object>();
                eventParams.Add("isEU", isEU);
                eventParams.Add("error", error);
                Slimer.AnalyticsEvent(eventName, eventParams);

                if (String.IsNullOrEmpty(error))
                {
                    PlayerPrefs.SetInt(AD_IS_EU_KEY, isEU ? 1 : 0);
                }
                else
                {
                    Instance.StartCoroutine(DelayedRetryInitEUStatusCR());
                }
            }
            );
        }
    }

    /// <summary>
    /// Returns Waiting until InitEUStatus stores an answer; any stored value other than 1 reads as
    /// No.
    /// </summary>
    public EUStat GetUserEUStatus()
    {
        if (!PlayerPrefs.HasKey(AD_IS_EU_KEY))
        {
            return EUStat.Waiting;
        }

        if (PlayerPrefs.GetInt(AD_IS_EU_KEY) == 1)
        {
            return EUStat.Yes;
        }
        else
        {
            return EUStat.No;
        }
    }
    #endregion

    #region Visual
    /// <summary>
    /// Needs a Slimer component on the same GameObject as this manager.
    /// </summary>
    public void DebugMessage(string message)
    {
        var slimer = this.gameObject.GetComponent<Slimer>();
        slimer.ShowNotification(message);
    }
    #endregion
}
