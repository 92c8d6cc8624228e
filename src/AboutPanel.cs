/*
 * Each time the panel is enabled it reads the Instagram profile from remote config, using the last
 * value as the default, and treats a one-character value as empty, which hides the link. It also
 * refreshes the version label. The button handler opens that profile and logs an analytics event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AboutPanel : MonoBehaviour
{
    private string instagramLink = "sampleprofile";

    public void OnEnable()
    {
        instagramLink = FirebaseHelper.GetString("InstagramLink", instagramLink);
        if (instagramLink.Length==1)
        {
            instagramLink = string.Empty;
        }

        GameUtils.FindDeepChild(this.gameObject, "InstagramLink").SetActive(!string.IsNullOrEmpty(instagramLink));
        GameUtils.FindDeepChild(this.gameObject, "VersionNumber").GetComponent<Text>().text = "Version: " + Slimer.CURRENT_VERSION;
    }


    public void OpenInstagram()
    {
        DeadMosquito.AndroidGoodies.AGApps.OpenInstagramProfile(instagramLink);
        Slimer.AnalyticsEvent("GotoInstagram", new Dictionary<string, object>());
    }
}
