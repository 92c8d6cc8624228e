using UnityEngine;
using UnityEngine.Advertisements;
using System.Collections.Generic;

/// <summary>
/// An ad network named "Unity" that reports no ad as ready and a banner height of zero. Pause and
/// Hide do nothing. The constructor maps the rewarded type to "rewardedVideo" and the interstitial
/// type to "video".
/// </summary>
class UnityAds:IAdNetwork
{
	Dictionary<AdType, string> types;
	public string GetName()
	{
		return "Unity";
	}

	public int BannerHeight()
	{
		return 0;
	}

	public bool IsReady(AdType type)
	{
		return false;
	}

	public void OnApplicationPause(bool pauseStatus)
	{
		
	}
	public void Hide()
	{
		
	}

	public UnityAds()
	{
		types = new Dictionary<AdType, string>() { 
			{ AdType.Rewarded,"rewardedVideo"},
			{ AdType.Interstitial,"video"}
		};
	}
}
