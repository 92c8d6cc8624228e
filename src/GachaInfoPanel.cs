/*
 * Shows the gacha status strip: the pack count, a countdown to the next free pack, which of two
 * panels is active, and the onboarding hint. GachaManager drives it each frame through the
 * GachaCount setter and through ShowCountdown or HideCountdown. Show and PointGacha run when the
 * panel is opened. Awake fetches every child reference and then hides the panel, so every other
 * member needs Awake to have run first.
 */
using System;
using User;
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class GachaInfoPanel : MonoBehaviour
{
    protected static GachaInfoPanel instance;
    public static GachaInfoPanel Instance => instance;

    protected Text GachaCountdown;
    protected Text GachaCountText;
    protected GameObject GachaUnavailablePanel;
    protected GameObject PlusBadge;
    protected GameObject GetNowText;
    protected GameObject GachaAvailablePanel;
    protected Image GachaOnboardHide;
    private float onBoardHideAlpha = 1;

    private Image EnvelopleIconImage;

    private long lastCountdownTotalSecond = -1;
    /// <summary>
    /// Starts at a value no real count takes, because GachaManager stores counts of 0 or more, so
    /// the first assignment always refreshes the text and panels.
    /// </summary>
    private int gachaCount = -9999;
    public int GachaCount
    {
        set
        {
            // Skipping equal values keeps the per-frame assignment from GachaManager.Update from
            // rebuilding the text every frame.
            if (gachaCount != value)
            {
                gachaCount = value;
                GachaCountText.text = gachaCount.ToString();
                // Zero or below shows the unavailable panel and any positive count shows the
                // available one; exactly one of the two is active afterwards.
                if (gachaCount <= 0)
                {
                    GachaUnavailablePanel.SetActive(true);
                    GachaAvailablePanel.SetActive(false);
                }
                else
                {
                    GachaUnavailablePanel.SetActive(false);
                    GachaAvailablePanel.SetActive(true);
                }
            }
        }
    }

    public void HideCountdown()
    {
        GachaCountdown.gameObject.SetActive(false);
    }

    public void ShowCountdown(TimeSpan countdown)
    {
        // Redraws the text only when the whole second changes, so per-frame calls do not rebuild
        // the string. Whole hours include days, so a countdown of 25h shows as 25:00:00.
        long totalSeconds = (long)countdown.TotalSeconds;
        if (totalSeconds != lastCountdownTotalSecond)
        {
            GachaCountdown.text = string.Format(
                "{0:D2}:{1:D2}:{2:D2}",
                (int)countdown.TotalHours,
                countdown.Minutes,
                countdown.Seconds);
            lastCountdownTotalSecond = totalSeconds;
        }
        GachaCountdown.gameObject.SetActive(true);
    }

    public void Show()
    {
        gameObject.SetActive(true);
        PointGacha();

        // The plus badge, the get-now text and the coin offer all depend on the album still having
        // something to unlock.
        bool coinsLeft = CreateData.Instance.AnythingLeftInAlbum();
        PlusBadge.SetActive(coinsLeft);
        GetNowText.SetActive(coinsLeft);
        // The coin offer needs all four: an active store, album content left, the remote flag
        // ShowGetCoinsInGallery (default off) and a ready purchase manager.
        bool getCoinsActive = Economics.Instance.StoreIsActive &&
                              coinsLeft &&
                              FirebaseHelper.GetBool("ShowGetCoinsInGallery", false) &&
                              IAPManager.Instance.Ready;
        Economics.Instance.InfoPanelShow(true, false, getCoinsActive, true);
    }

    public void PointGacha()
    {
        // StartCoroutine cannot run on an inactive object, so the hint is skipped while the panel
        // is hidden; Show activates the panel before calling here.
        if (!gameObject.activeInHierarchy)
            return;

        // During onboarding the hider image is reset to transparent and faded in, and the finger
        // points at the available panel. After onboarding the hider is off, and the finger points
        // at the zero-count panel only when the first paid pack is on offer.
        if (Slimer.Instance.GetOnboardState() != Slimer.OnboardState.Done)
        {
            GachaOnboardHide.gameObject.SetActive(true);
            GachaOnboardHide.SetAlpha(0);
            StartCoroutine(FadeInHider());
            FingerPanel.Instance.Point(GachaAvailablePanel, 3);
        }
        else
        {
            GachaOnboardHide.gameObject.SetActive(false);
            if (GachaManager.Instance.IsFirstGachaBuyAvailable())
            {
                FingerPanel.Instance.Point(GachaUnavailablePanel, 2);
            }
        }
    }

    IEnumerator FadeInHider()
    {
        // A 0.2 s delay and then a 0.8 s ease from transparent up to the alpha set in the scene,
        // about one second in all.
        yield return new WaitForSeconds(0.2f);

        float t = 0;
        float d = 0.8f;
        while (t < d)
        {
            yield return null;
            t += Time.deltaTime;
            GachaOnboardHide.SetAlpha(Easings.Apply(0, onBoardHideAlpha, t, d, EaseFunc.SineEaseIn));
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void Awake()
    {
        instance = this;
        GachaCountdown = GameUtils.DeepChild<Text>(gameObject, "GachaCountdown");
        GachaCountText = GameUtils.DeepChild<Text>(gameObject, "GachaCount");
        GachaUnavailablePanel = GameUtils.DeepChild(gameObject, "GachaUnavailablePanel");
        GachaAvailablePanel = GameUtils.DeepChild(gameObject, "GachaAvailablePanel");

        GachaOnboardHide = GameUtils.DeepChild<Image>(gameObject, "GachaOnboardHide");
        // Saved before PointGacha ever sets alpha to 0, so the fade returns to the scene's own
        // alpha rather than to full opacity.
        onBoardHideAlpha = GachaOnboardHide.color.a;

        PlusBadge = GameUtils.DeepChild(gameObject, "PlusBadge");
        GetNowText = GameUtils.DeepChild(gameObject, "GetNowText");

        EnvelopleIconImage = GameUtils.DeepChild<Image>(gameObject, "EnvelopeIcon");

        // Both panels stay off until the first GachaCount assignment picks one.
        GachaUnavailablePanel.SetActive(false);
        GachaAvailablePanel.SetActive(false);

        HideCountdown();
        Hide();
    }

    public Image GetEnvelopeIcon()
    {
        return EnvelopleIconImage;
    }

}
