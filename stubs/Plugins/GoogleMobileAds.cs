// Stand-in for the Google Mobile Ads SDK (GoogleMobileAds.Api). There is no ad server: every load
// fails on the next frame with "No fill" and no ad is ever loaded or shown.
using System;
using System.Collections.Generic;
using StubSupport;
using UnityEngine;

namespace GoogleMobileAds.Api
{
    public static class MobileAds
    {
        public static void Initialize(string appId) { Debug.Log("MobileAds initialized: " + appId); }
    }

    public class AdRequest
    {
        public readonly Dictionary<string, string> Extras;

        AdRequest(Dictionary<string, string> extras) { Extras = extras; }

        public class Builder
        {
            readonly Dictionary<string, string> extras = new Dictionary<string, string>();

            public Builder AddExtra(string key, string value) { extras[key] = value; return this; }
            public AdRequest Build() { return new AdRequest(new Dictionary<string, string>(extras)); }
        }
    }

    public class AdSize
    {
        public readonly int Width, Height;
        public static readonly AdSize Banner = new AdSize(320, 50);

        public AdSize(int width, int height) { Width = width; Height = height; }
    }

    public enum AdPosition { Top, Bottom }

    public class AdFailedToLoadEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public abstract class AdBase
    {
        public readonly string AdUnitId;

#pragma warning disable CS0067 // raised only by a served ad, which never comes
        public event EventHandler<EventArgs> OnAdLoaded, OnAdOpening, OnAdClosed, OnAdLeavingApplication;
        public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
#pragma warning restore CS0067

        protected AdBase(string adUnitId) { AdUnitId = adUnitId; }

        /// <summary>
        /// The request and its extras are ignored here, while the real SDK sends them with the ad
        /// request.
        /// </summary>
        public void LoadAd(AdRequest request)
        {
            NextFrame.Run(() =>
            {
                Debug.Log("Ad failed to load: " + AdUnitId + ": No fill");
                if (OnAdFailedToLoad != null) OnAdFailedToLoad(this, new AdFailedToLoadEventArgs { Message = "No fill" });
            });
        }
    }

    public class BannerView : AdBase
    {
        public readonly AdSize Size;
        public readonly AdPosition Position;

        public BannerView(string adUnitId, AdSize adSize, AdPosition position) : base(adUnitId)
        {
            Size = adSize;
            Position = position;
        }

        /// <summary>
        /// This does nothing here, while in the real SDK it hides the banner from the screen.
        /// </summary>
        public void Hide() { }

        /// <summary>No banner is on screen, so it takes no height.</summary>
        public float GetHeightInPixels() { return 0; }
    }

    public class InterstitialAd : AdBase
    {
        public InterstitialAd(string adUnitId) : base(adUnitId) { }

        public bool IsLoaded() { return false; }
    }
}
