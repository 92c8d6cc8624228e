/*
 * Loads Google Mobile Ads banners and interstitials. The constructor records the load time,
 * initializes the SDK, schedules the interstitial load after loadDelay through
 * GameUtils.DelayedActionInvoke on AdManager, and loads the banner at once. While AdManager's EU
 * status is unknown, both loaders defer for about 10 seconds after construction. Their requests
 * ask for non-personalized ads unless the user is known to be outside the EU. Banner callbacks
 * keep the banner's AdData flags for IsReady, while interstitial readiness comes from the SDK
 * object.
 */
using System;
using System.Collections.Generic;
using GoogleMobileAds.Api;
using UnityEngine;
using UnityEngine.UI;

internal class AdmobAds
{
    public const string PUBLISHER_ID = "pub-0000000000000000";
    /// <summary>
    /// How long after construction the loaders keep deferring while the EU answer is still Waiting.
    /// </summary>
    private const float EU_WAIT_SECONDS = 10f;

    private BannerView bannerView;
    private InterstitialAd interstitial;

    /// <summary>
    /// Filled as loads start: the banner entry in LoadBanner, the interstitial entry in
    /// LoadInterstitial.
    /// </summary>
    private readonly Dictionary<AdType, AdData> adData;
    private readonly AdManager adManager;
    /// <summary>
    /// Construction time, the reference point for the EU wait.
    /// </summary>
    private readonly DateTime loadTime;

    #region Setup

    private static string APP_ID = "ca-app-pub-0000000000000000~0000000000";
    private string INTERSTITIAL_ID = "ca-app-pub-0000000000000000/0000000001";
    private string BANNER_ID = "ca-app-pub-0000000000000000/0000000002";

    #endregion

    /// <summary>
    /// AdManager.Instance must already be set, because the delayed loads and the EU checks go
    /// through it.
    /// </summary>
    public AdmobAds(float loadDelay)
    {
        // Init data
        this.loadTime = DateTime.UtcNow;
        this.adManager = AdManager.Instance;
        this.adData = new Dictionary<AdType, AdData>();

        // Load items
        MobileAds.Initialize(APP_ID);
        GameUtils.DelayedActionInvoke(adManager, LoadInterstitial, loadDelay);
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            // The banner loads now, before the interstitial sets the test ids.
            this.BANNER_ID = "ca-app-pub-3940256099942544/6300978111";
        }
        
        LoadBanner();
    }

    /// <summary>
    /// In the editor, converts the DummyBanner height to screen pixels. A reference width of 1080
    /// on a 540-pixel screen gives a ratio of 2, so a 100-unit dummy reports 50. On a device it
    /// returns the SDK's pixel height, or 0 before the banner view exists.
    /// </summary>
    public int BannerHeight()
    {
        if (Application.isEditor)
        {
            var size = Slimer.Instance.DummyBanner;
            var canvasScaler = size.GetComponentInParent<CanvasScaler>();
            float ratio = canvasScaler.referenceResolution.x / Screen.width;
            var logicH = size.GetComponent<RectTransform>().sizeDelta.y / ratio;
            return (int)logicH;
        }
        else if (bannerView != null)
        {
            return Mathf.RoundToInt(bannerView.GetHeightInPixels());
        }

        return 0;
    }

    public string GetName()
    {
        return "AdMob";
    }

    /// <summary>
    /// Replaces the banner entry, so isReady starts false on each call. In the editor a coin flip
    /// marks it ready; otherwise only a random delay is logged. On a device it defers for the EU
    /// wait, creates the view and attaches its handlers only once so repeated calls do not stack
    /// handlers, then requests an ad.
    /// </summary>
    private void LoadBanner()
    {
        adData[AdType.Banner] = new AdData();
        if (Application.isEditor)
        {
            bool ready = UnityEngine.Random.value > 0.5f;
            if (ready)
            {
                adData[AdType.Banner].isReady = true;

                Debug.Log(">> Debug: dummy loaded admob banner");
            }
            else
            {
                var delay = UnityEngine.Random.Range(1, 6);
                Debug.Log(">> Debug: Delaying admob banner load by: " + delay + " seconds...");
            }

            return;
        }

        // Include GDPR delay
        if (AdManager.Instance.GetUserEUStatus() == AdManager.EUStat.Waiting)
        {
            // The retry comes a full EU_WAIT_SECONDS later, so it finds the window elapsed and
            // loads even if the status is still Waiting; GetBuilder then marks the request
            // non-personalized.
            if ((DateTime.UtcNow - this.loadTime).TotalSeconds < EU_WAIT_SECONDS)
            {
                // GDPR Wait, then try again once the wait is over
                GameUtils.DelayedActionInvoke(adManager, LoadBanner, EU_WAIT_SECONDS);
                return;
            }
        }

        if (bannerView == null)
        {
            // Create a 320x50 banner at the top of the screen.
            bannerView = new BannerView(BANNER_ID, AdSize.Banner, AdPosition.Top);

            // Called when an ad request has successfully loaded.
            bannerView.OnAdLoaded += HandleBannerOnAdLoaded;

            // Called when an ad request failed to load.
            bannerView.OnAdFailedToLoad += HandleBannerOnAdFailedToLoad;

            // Called when an ad is clicked.
            bannerView.OnAdOpening += HandleBannerOnAdOpened;

            // Called when the user returned from the app after an ad click.
            bannerView.OnAdClosed += HandleBannerOnAdClosed;

            // Called when the ad click caused the user to leave the application.
            bannerView.OnAdLeavingApplication += HandleBannerOnAdLeavingApplication;
        }

        if (!adData[AdType.Banner].isReady)
        {
            bannerView.LoadAd(GetBuilder().Build());
        }
    }

    /// <summary>
    /// Each call creates a new InterstitialAd with fresh handlers, and IsReady reads the latest
    /// one.
    /// </summary>
    private void LoadInterstitial()
    {
        // Include GDPR delay
        if (AdManager.Instance.GetUserEUStatus() == AdManager.EUStat.Waiting)
        {
            if ((DateTime.UtcNow - this.loadTime).TotalSeconds < EU_WAIT_SECONDS)
            {
                // GDPR Wait, then try again once the wait is over
                GameUtils.DelayedActionInvoke(adManager, LoadInterstitial, EU_WAIT_SECONDS);
                return;
            }
        }

        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>> AM:Loading interstitial...");
        }

        this.adData[AdType.Interstitial] = new AdData();

        // Under debug ads both ids switch to fixed values before this request; the banner id
        // change only matters if the banner view has not been created yet.
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            this.INTERSTITIAL_ID = "ca-app-pub-3940256099942544/1033173712";
            this.BANNER_ID = "ca-app-pub-3940256099942544/6300978111";
        }
        this.interstitial = new InterstitialAd(this.INTERSTITIAL_ID);

        this.interstitial.OnAdLoaded += HandleOnAdLoaded;
        this.interstitial.OnAdFailedToLoad += HandleOnAdFailedToLoad;
        this.interstitial.OnAdOpening += HandleOnAdOpened;
        this.interstitial.OnAdClosed += HandleOnAdClosed;
        this.interstitial.OnAdLeavingApplication += HandleOnAdLeavingApplication;

        this.interstitial.LoadAd(GetBuilder().Build());
    }

  
    /// <summary>
    /// Adds the npa extra for both Yes and Waiting, so only a confirmed non-EU answer allows
    /// personalized requests.
    /// </summary>
    private AdRequest.Builder GetBuilder()
    {
        var builder = new AdRequest.Builder();

        // Depends on EU law
        if (AdManager.Instance.GetUserEUStatus() != AdManager.EUStat.No)
        {
            // Personalized denied
            builder = builder.AddExtra("npa", "1");
        }

        return builder;
    }

    public void OnApplicationPause(bool pauseStatus)
    {
    }

    #region Admob Events Interstitials
    /// <summary>
    /// The interstitial callbacks only log under DEBUG_ADS_FORCE_SHOW; readiness is read from the
    /// ad object itself.
    /// </summary>
    public void HandleOnAdLoaded(object sender, EventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM:HandleAdLoaded event received");
        }
    }

    public void HandleOnAdFailedToLoad(object sender, AdFailedToLoadEventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM:HandleFailedToReceiveAd with message: " + args.Message);
        }
    }

    public void HandleOnAdOpened(object sender, EventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM:HandleAdOpened event received");
        }
    }

    // Return from AD
    public void HandleOnAdClosed(object sender, EventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM:HandleAdClosed event received");
        }
    }

    public void HandleOnAdLeavingApplication(object sender, EventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM:HandleAdLeavingApplication event received");
        }
    }

    // Callback testBanner
    public void HandleBannerOnAdLoaded(object sender, EventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM Banner:HandleAdLoaded event received");
        }

        // At init, loaded banner appears...
        if (bannerView != null && !adData[AdType.Banner].isVisible)
        {
            bannerView.Hide();
        }

        // IsReady reports the banner as available from this flag.
        adData[AdType.Banner].isReady = true;
    }

    public void HandleBannerOnAdFailedToLoad(object sender, AdFailedToLoadEventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM Banner:HandleFailedToReceiveAd with message: " + args.Message);
        }
        // A failed load clears the flag, so IsReady reports the banner as not ready.
        adData[AdType.Banner].isReady = false;
    }

    public void HandleBannerOnAdOpened(object sender, EventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM Banner:HandleAdOpened event received");
        }
    }

    public void HandleBannerOnAdClosed(object sender, EventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM Banner:HandleAdClosed event received");
        }
    }

    public void HandleBannerOnAdLeavingApplication(object sender, EventArgs args)
    {
        if (AdManager.DEBUG_ADS_FORCE_SHOW)
        {
            Debug.Log(">>>>> AM Banner:HandleAdLeavingApplication event received");
        }
    }
    #endregion

    // --- Public Implementation ---
    public bool IsReady(AdType type)
    {
        // Interstitial readiness comes from the SDK's loaded state and banner readiness from the
        // flag kept by the callbacks; every other type, such as rewarded, always reports not
        // ready.
        if (type == AdType.Interstitial)
        {
            bool res = interstitial != null && interstitial.IsLoaded();
            if (AdManager.DEBUG_ADS_FORCE_SHOW)
            {
                Debug.Log(">>>>> AM:IsReady (Interstitial): " + res);
            }
            return res;
        }
        else if (type == AdType.Banner)
        {
            // Until LoadBanner first runs there is no banner entry, so this check avoids a
            // missing-key lookup.
            if (!adData.ContainsKey(AdType.Banner))
            {
                return false;
            }
            return adData[AdType.Banner].isReady;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Deactivates the editor DummyBanner; outside the editor it changes nothing.
    /// </summary>
    public void Hide()
    {
        if (Application.isEditor)
        {
            Slimer.Instance.DummyBanner.SetActive(false);
        }
    }
}
