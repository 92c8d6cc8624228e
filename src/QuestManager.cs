/*
 * Runs a slime-guessing quest. The player first sees a finished slime. Then they rebuild it step
 * by step: pick a base, stir it, pick a color, stir it, pick up to two decorations and stir each
 * one in. Their picks are compared with the level's answer. Control moves from the start buttons
 * through StartLevel and StartLevelAfterAd into the Preview state. After OnPreviewPlayFinish it
 * chains ShowProtoSelection, CreateProtoWithAnimation, ShowProtoColorsSelection,
 * CreateColorWithAnimation, ShowDecoSelection and CreateChildObjectsWithAnimation, and ends at
 * ShowSummary. The state field is the shared switch: SetState shows the panels for each step, and
 * every coroutine re-checks IsActive so cancelling stops it. The level index is kept in
 * PlayerPrefs and only advances after a fully correct result.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A singleton on the same GameObject as Slimer. Its own transform, MeshRenderer and Renderer are
/// the slime mesh that the stir animations move and recolor.
/// </summary>
public class QuestManager : MonoBehaviour {

    //=== Constants

    public const float SLIDER_DELAY = 0.8f;
    /// <summary>
    /// PlayerPrefs flag for quest music: 1 means on and 0 means off. Every read defaults to 1, so
    /// music is on until the player toggles it.
    /// </summary>
    public const string QUEST_MUSIC_KEY = "QuestMusic";
    /// <summary>
    /// PlayerPrefs key for the saved level index. Awake, StartLevelAfterAd and
    /// GetCurrentDisplayLevel read it. Only PromoteLevelAndUnlockRewards writes it.
    /// </summary>
    public const string CURRENT_LEVEL_KEY = "QuestCurrentLevel";

    /// <summary>
    /// CheckResults stores these three strings in the fields of the results ChallengeData, in place
    /// of element names. levelName then holds RIGHT or WRONG for the whole level.
    /// </summary>
    public const string RIGHT = "right";
    public const string WRONG = "wrong";
    /// <summary>
    /// Marks a step the level offers no choice for. Such a step can never make the level wrong.
    /// </summary>
    public const string NOT_APPLICABLE = "na";

    /// <summary>
    /// UpdateSplashAnim holds the splash fully opaque for this many seconds of timer and then fades
    /// it over SPLASH_FADE_OUT_TIME. The splash is gone about 3.6 s after the Preview state begins.
    /// InitOnboardCR reuses the fade time for its arrow.
    /// </summary>
    public const float SPLASH_SHOW_TIME = 3f;
    public const float SPLASH_FADE_OUT_TIME = 0.6f;

    protected Slimer slimer;
    protected SlimeGallery slimeGallery;

    protected GameObject canvas;
    protected GameObject MainPanel = null;

    /// <summary>
    /// Zero-based index into QuestData.Instance.levels. StartLevelAfterAd reloads it from
    /// PlayerPrefs and clamps it, so a stale value here is overwritten at each start.
    /// </summary>
    protected int currentLevelIndex = 0;
    /// <summary>
    /// The level being played, holding the correct answers and the option lists. Every step reads
    /// its flags and lists.
    /// </summary>
    protected ChallengeData currentLevelData;
    protected SliderEaser StirSlider;
    protected GameObject QuestTipButtonPanel;
    protected GameObject QuestOnboardPanel;
    protected GameObject QuestOnboardPanelOverlay;
    protected GameObject QuestNoEnergyPanel;
    protected CanvasGroup QuestMusicPanel;
    protected GameObject MusicOffButton;
    protected GameObject MusicOnButton;

    protected CanvasGroup QuestSplash;
    /// <summary>
    /// Set to true by Update when the player touches the slime during Preview or Complete. Only
    /// reported in analytics.
    /// </summary>
    protected bool previewPlayed = false;

    protected Animator PlayButtonPanel;

    /// <summary>
    /// The snapshot shown after OnPreviewPlay; ShowChallenge hides it again.
    /// </summary>
    protected QuestTipSnapshot tipSnapshot;

    /// <summary>
    /// userAnswers collects element names as the player picks; the deco and deco-color fields are
    /// chosen by slimer.currentDecoIndex. results is rebuilt by CheckResults with RIGHT, WRONG or
    /// NOT_APPLICABLE in the same fields.
    /// </summary>
    protected ChallengeData userAnswers;
    protected ChallengeData results;

    /// <summary>
    /// inSplash is true while the splash is up; Update fades it out. fastStir marks an automatic
    /// base stir, which keeps the tip button visible. rewardAfterSummary makes OnPlayContinue go to
    /// the Reward state and not straight to the next level.
    /// </summary>
    protected bool inSplash = false;
    protected bool fastStir = false;
    protected bool rewardAfterSummary = false;

    //=== Singleton

    protected static QuestManager instance;
    /// <summary>
    /// Assigned in Awake, so it is null before this component has awoken.
    /// </summary>
    public static QuestManager Instance {
        get {
            return instance;
        }
    }

    //=== Variables

    public State state = State.Inactive;
    /// <summary>
    /// timer is reset by SetState whenever the state actually changes, and drives the splash
    /// timing. levelTimer is reset only in StartLevelAfterAd and is reported as the time spent on
    /// the level.
    /// </summary>
    protected float timer = 0;
    protected float levelTimer = 0;

    //=== Public properties
    public int CurrentLevelIndex {
        // Returns -999 as a sentinel while the quest is inactive, so callers can tell no level is
        // running.
        get {
            if (state == State.Inactive) {
                return -999;
            } else {
                return currentLevelIndex;
            }
        }
    }

    public bool IsActive {
        get { return state != State.Inactive; }
    }

    //=== Enum

    private float StirDurationFactor = 1f;

    /// <summary>
    /// The order of the entries follows the play flow. NoEnergy sits outside the flow and returns
    /// to Preview when closed.
    /// </summary>
    public enum State {
        Inactive, Preview, ProtoSelect, ProtoStir, ColorSelect, ColorStir, ChildrenSelect, ChildrenStir, Summary,
        Complete, Reward, NoEnergy
    }

    //=== Initialization

    public void Awake() {
        // Set first so that other components can reach the singleton during their own Start.
        instance = this;

        // Levels
        currentLevelIndex = PlayerPrefs.GetInt(CURRENT_LEVEL_KEY, 0);

        // Main quest object
        slimer = GetComponent<Slimer>();

        // Canvas and panels
        canvas = GameObject.Find("Canvas");
        // All UI lookups are relative to QuestPanel, so the panel must exist in the scene's canvas
        // when Awake runs.
        MainPanel = GameUtils.FindInCanvas("QuestPanel").gameObject;

        // Slimer slider
        StirSlider = GameUtils.FindDeepChild(MainPanel, "StirSlider").AddComponent<SliderEaser>().Init();

        // Buttons
        PlayButtonPanel = GameUtils.FindDeepChild(MainPanel, "PlayButtonPanel").GetComponent<Animator>();
        QuestTipButtonPanel = GameUtils.FindDeepChild(MainPanel, "QuestTipButtonPanel");
        QuestOnboardPanel = GameUtils.FindDeepChild(MainPanel, "QuestOnboardPanel");
        QuestOnboardPanelOverlay = GameUtils.FindDeepChild(MainPanel, "QuestOnboardPanelOverlay");
        QuestNoEnergyPanel = GameUtils.DeepChild(MainPanel, "QuestNoEnergyPanel");

        // Splash screen 
        QuestSplash = GameUtils.FindDeepChild(MainPanel, "QuestSplash").GetComponent<CanvasGroup>();

        // Music
        QuestMusicPanel = GameUtils.FindDeepChild(MainPanel, "QuestMusicPanel").GetComponent<CanvasGroup>();
        // The music panel object stays active. Its visibility and input are then controlled only
        // through CanvasGroup alpha, interactable and blocksRaycasts.
        QuestMusicPanel.gameObject.SetActive(true);
        MusicOnButton = GameUtils.FindDeepChild(MainPanel, "MusicOnButton");
        MusicOffButton = GameUtils.FindDeepChild(MainPanel, "MusicOffButton");

        // Particle sprites for color
        colorParticles = GameUtils.DeepChild<ParticleSystem>(slimer.transform, "ColorParticles");
        // The particles stay hidden until CreateColorWithAnimation switches them on, and its
        // finally block hides them again.
        colorParticles.gameObject.SetActive(false);
        tipSnapshot = GameUtils.FindDeepChild(MainPanel, "QuestTipSnapshot").GetComponent<QuestTipSnapshot>();
        tipSnapshot.Hide();
    }

    /// <summary>
    /// Runs after every Awake, so SlimeGallery.Instance is ready here. OnQuestFinalize is
    /// registered with Slimer so the quest is torn down when Slimer finalizes activities.
    /// </summary>
    public void Start () {
        SetState(State.Inactive);
        var t = UnityTimer.Start();
        slimeGallery = SlimeGallery.Instance;
        slimer.RegisterActivityFinalization(OnQuestFinalize);
        DuplicateDecoPreviews();
        SetMusicSwitch();
        Debug.Log("........ QuestManager.Start: " + t.Total);
    }

    /// <summary>
    /// Shows the saved index plus one, capped at the last list index. With 10 levels, a saved 4
    /// gives 5, and a saved 9 gives min(9, 10) = 9.
    /// </summary>
    public int GetCurrentDisplayLevel() {
        int num = PlayerPrefs.GetInt(CURRENT_LEVEL_KEY, 0) + 1;
        return Mathf.Min(QuestData.Instance.levels.Count - 1, num);
    }

    //=== Buttons

    public void OnPlayFromDIY() {
        // The four menu entry points differ only in the source reported to analytics. Each shows
        // the splash and may show an ad.
        StartLevel(QuestStartSource.DIY, true);
    }

    public void OnPlayFromGetCoins() {
        StartLevel(QuestStartSource.GetCoins, true);
    }

    public void OnPlayFromFunArea() {
        StartLevel(QuestStartSource.FunArea, true);
    }

    public void OnPlayFromGallery() {
        StartLevel(QuestStartSource.Gallery, true);
    }

    /// <summary>
    /// Ignored while a quest is running, so a notification cannot restart a level in progress.
    /// </summary>
    public void OnPlayFromNotification() {
        if (IsActive) {
            return;
        }
        StartCoroutine(OnPlayFromNotificationCR());
    }

    /// <summary>
    /// Shows the splash at full opacity first so it covers the hand-over. It steps Slimer's
    /// finalize enumerator once per frame until it is done. Only then does it start the level, with
    /// the ad skipped.
    /// </summary>
    protected IEnumerator OnPlayFromNotificationCR() {
        slimer.BusyPanelShow(false);
        QuestSplash.gameObject.SetActive(true);
        QuestSplash.alpha = 1f;

        // wait for other activities to finalize
        var it = slimer.FinalizeAllActivities();
        while (it.MoveNext()) {
            yield return null;
        }

        // now we are ready to start 
        StartLevel(QuestStartSource.Notification, true, true);
        slimer.BusyPanelHide();
    }

    /// <summary>
    /// On a correct level with a newly unlocked reward, the Reward state is shown first. Otherwise
    /// the next level starts at once. The saved index was already advanced in ShowSummary, so the
    /// "next" level is the same one again after a wrong answer.
    /// </summary>
    public void OnPlayContinue() {
        MIVEDEX.AdManager.Instance.OpenAd("level_win");
        CoinCollector.Instance.Hide();
        if (state == State.Summary && rewardAfterSummary) {
            SetState(State.Reward);
            AudioManager.Instance.Play("Reward");
        } else {
            Economics.Instance.AddCredits(0, "other", true);
            StartLevel(QuestStartSource.Success, false);
        }
    }

    /// <summary>
    /// PromoteLevelAndUnlockRewards runs only on a correct answer, so the saved index is unchanged
    /// and the same level is loaded again.
    /// </summary>
    public void OnPlayRetry() {
        MIVEDEX.AdManager.Instance.OpenAd("level_fail");
        StartLevel(QuestStartSource.Retry, false);
    }

    //=== Methods

    public void StartLevel(QuestStartSource from, bool showSplash, bool skipAd = false) {
        AppTimer.Instance.Start(TimerSection.questTime);
        PopulateButtons("QuestProtoButtonBase", CreateData.Instance.protos);
        PopulateButtons("QuestProtoColorButtonBase", CreateData.Instance.protoColors);
        PopulateButtons("QuestDecoButtonBase", CreateData.Instance.decos);
        PopulateButtons("QuestDecoColorButtonBase", CreateData.Instance.decoColors);

        // Remote-config float that scales the stir length. A factor of 1 means 10 s for the base
        // and color stirs and 300 frames of child creation. The current value is the fallback.
        StirDurationFactor = FirebaseHelper.GetFloat("StirDurationFactorQuest", StirDurationFactor);

        slimer.SetAppState(AppState.Fun);
        slimer.BusyPanelShow(false);
        slimer.DisableMainUI();
        // Holds the rest of the start so it can run at once or be passed as the ad's callback.
        System.Action dismissAction = delegate {
            StartLevelAfterAd(from, showSplash);
        };

        // Runs the level at once when it is complete, when the ad is skipped, when there is no
        // energy (the player then meets the no-energy flow) or when no ad is shown. The ad is only
        // attempted when all earlier conditions are false.
        if (IsComplete || skipAd || !Economics.Instance.IsEnergyForQuestAvailable() || !AdManager.Instance.ShowIfAvailable(AdFlow.Quest, dismissAction, null, null)) {
            dismissAction();
        }
    }

    /// <summary>
    /// True from the last list entry on. With 20 levels, index 19 counts as complete, so that entry
    /// is shown as the Complete screen and not played as a challenge.
    /// </summary>
    public bool IsComplete {
        get {
            return currentLevelIndex >= QuestData.Instance.levels.Count - 1;
        }
    }

    /// <summary>
    /// Re-reads the saved index so that a promotion made during the summary is picked up.
    /// </summary>
    public void StartLevelAfterAd(QuestStartSource from, bool showSplash) {
        slimer.BusyPanelHide();
        MainPanel.GetComponent<CanvasGroup>().interactable = true;
        levelTimer = 0;
        currentLevelIndex = PlayerPrefs.GetInt(CURRENT_LEVEL_KEY, 0);
        // Clamps a saved index that is past the end, for example after the level list shrank, to
        // the last level.
        if (currentLevelIndex >= QuestData.Instance.levels.Count) {
            currentLevelIndex = QuestData.Instance.levels.Count - 1;
        }
        currentLevelData = QuestData.Instance.levels[currentLevelIndex];
        userAnswers = new ChallengeData();
        slimer.DisableMainUI();
        // ShowChallenge switches to Preview, and the state change resets timer to 0. The splash
        // timing below starts from that point.
        ShowChallenge();

        // With a splash, the play button slides in later from UpdateSplashAnim. Without one, it
        // appears immediately.
        if (showSplash) {
            PlayButtonPanel.SetTrigger("OutOfFrame");
            QuestSplash.gameObject.SetActive(true);
            QuestSplash.alpha = 1f;
            inSplash = true;
        } else {
            PlayButtonPanel.SetTrigger("Appear");
            QuestSplash.gameObject.SetActive(false);
            inSplash = false;
        }

        // Analytics
        if (IsComplete) {
            SetState(State.Complete);
            AudioManager.Instance.Play("Complete");

            string eventName = "QuestComplete";
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("startFrom", from.ToString());
            dict.Add("levelIndex", currentLevelIndex.ToString());
            dict.Add("StirDurationFactor", StirDurationFactor);
            Slimer.AnalyticsEvent(eventName, dict);
        } else {
            string eventName = "QuestStartLevel";
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("startFrom", from.ToString());
            dict.Add("energy", Economics.Instance.Energy);
            dict.Add("levelIndex", currentLevelIndex.ToString());
            dict.Add("levelName", currentLevelData.levelName);
            dict.Add("StirDurationFactor", StirDurationFactor);
            Slimer.AnalyticsEvent(eventName, dict);
        }
    }

    //=== Buttons

    public void OnFingerUp () {
        switch (state) {
        case State.ProtoStir:
        case State.ColorStir:
        case State.ChildrenStir:
            FingerPanel.Instance.StirSample(4f);
            break;
        }
    }

    /// <summary>
    /// Spends quest energy. On success it animates the preview title and play button away and shows
    /// the tip snapshot. On failure it opens the no-energy panel.
    /// </summary>
    public void OnPreviewPlay () {
        if (Economics.Instance.EnergyBuyQuest()) {
            // Remove the preview indicators
            GameUtils.FindDeepChild(MainPanel, "PreviewTitle").GetComponent<Animator>().SetTrigger("Disappear");
            GameUtils.FindDeepChild(MainPanel, "PlayButtonPanel").GetComponent<Animator>().SetTrigger("Disappear");
            tipSnapshot.Show(0.2f);
        } else {
            NoEnergyPanelShow();
        }
    }

    /// <summary>
    /// The reward-ad button is offered if either the main energy ad or the backup ad is available.
    /// </summary>
    void NoEnergyPanelShow() {
        SetState(State.NoEnergy);
        bool adEnergyAvaiable = AdManager.Instance.IsAvailable(AdFlow.GetEnergy);
        if (!adEnergyAvaiable) {
            adEnergyAvaiable = AdManager.Instance.IsAvailable(AdFlow.GetEnergyBackup);
        }
        GameUtils.DeepChild(QuestNoEnergyPanel, "AwardButton").SetActive(adEnergyAvaiable);
        QuestNoEnergyPanel.SetActive(true);
    }

    /// <summary>
    /// Tries the main ad flow first. If it shows nothing, it tries the backup flow, which also
    /// receives NoEnergyPanelClose as its fourth callback.
    /// </summary>
    public void OnEnergyAwardClick() {
        if (!AdManager.Instance.ShowIfAvailable(AdFlow.GetEnergy, OnEnergyAwardWatchComplete, OnEnergyAwardError, null)) {
            AdManager.Instance.ShowIfAvailable(AdFlow.GetEnergyBackup, OnEnergyAwardWatchComplete, OnEnergyAwardError, NoEnergyPanelClose);
        }
    }

    /// <summary>
    /// ShowChallenge goes back to Preview and hides the no-energy panel before the energy is
    /// granted, so the player can press play again.
    /// </summary>
    void OnEnergyAwardWatchComplete() {
        ShowChallenge();
        Economics.Instance.EnergyAward();
        AudioManager.Instance.Play("GetEnergy");
        QuestNoEnergyPanel.SetActive(false);
    }

    void OnEnergyAwardError() {
        Slimer.Instance.ShowNotification("Ad is unavailable. Please try again later.");
        NoEnergyPanelClose();
    }

    public void NoEnergyPanelClose () {
        QuestNoEnergyPanel.SetActive(false);
        SetState(State.Preview);
    }

    /// <summary>
    /// Renders the slime icon while the answer slime from PreviewAnswer is still on screen. The
    /// same texture feeds the three tip holders and the summary. After that the slime is reset to
    /// the default and moved to z 40. CreateProtoWithAnimation brings it back to the origin.
    /// </summary>
    public void OnPreviewPlayFinish() {
        levelSlimeIcon = slimer.RenderSlimeIcon(512);
        GameUtils.FindDeepChild(MainPanel, "TipSlime").GetComponent<CanisterHolder>().Set(levelSlimeIcon, currentLevelData.levelName, currentLevelData.canisterID);
        GameUtils.FindDeepChild(MainPanel, "TipButtonSlime").GetComponent<CanisterHolder>().Set(levelSlimeIcon, currentLevelData.levelName, currentLevelData.canisterID);
        GameUtils.FindDeepChild(MainPanel, "TipSnapshotSlime").GetComponent<CanisterHolder>().Set(levelSlimeIcon, currentLevelData.levelName, currentLevelData.canisterID);
        slimer.Bowl.SetActive(true);
        transform.position = new Vector3(0f, 0f, 40f);
        slimer.SetViewMode(Slimer.SlimeViewMode.QuestBowl);
        slimer.ChangeSlime(Slimer.DEFAULT_SLIME_NAME);
        ShowProtoSelection();
    }

    /// <summary>
    /// Puts the level into Preview: it rebuilds the answer slime, writes the level number and
    /// clears the name, and shows the energy cost when there is one.
    /// </summary>
    protected void ShowChallenge() {
        SetState(State.Preview);
        tipSnapshot.Hide();
        // Caps the frame rate at 30 while the quest runs.
        Application.targetFrameRate = 30;
        slimer.EnableSlimeGraphics();
        PreviewAnswer();
        GameUtils.FindDeepChild(MainPanel, "LevelPreviewNumber").GetComponent<Text>().text = "关卡 " + (currentLevelIndex + 1);
        GameUtils.FindDeepChild(MainPanel, "LevelPreviewName").GetComponent<Text>().text = "";
        QuestNoEnergyPanel.SetActive(false);

        // Play Panel
        var playPanel = GameUtils.DeepChild(MainPanel, "ChallengePreviewPanel");
        // With a cost, the Go text moves left to make room for the cost badge. With no cost, it is
        // centered and the badge is hidden.
        if (Economics.Instance.GetQuestEnergyCost() > 0) {
            // show cost
            GameUtils.DeepChild<Text>(playPanel, "GoText").alignment = TextAnchor.MiddleLeft;
            GameUtils.DeepChild(playPanel, "EnergyCost").SetActive(true);
            GameUtils.DeepChild<Text>(playPanel, "EnergyCostText").text = Economics.FormatCredit(Economics.Instance.GetQuestEnergyCost());
        } else {
            GameUtils.DeepChild<Text>(playPanel, "GoText").alignment = TextAnchor.MiddleCenter;
            GameUtils.DeepChild(playPanel, "EnergyCost").SetActive(false);
        }
    }

    //=== Tips

    public void HideTip () {
        if (Time.time - tipShowTime > 0.5f) {
            tipShowTime -= 5f; // make it disappear quickly
        }
        StartCoroutine(HideTipTimer());
    }

    /// <summary>
    /// Waits until the tip has been up for 2 s, and stops early if something else deactivated the
    /// panel. It then fades alpha over 0.2 s while the inner panel shrinks to zero over about 0.12
    /// s, and deactivates the panel.
    /// </summary>
    IEnumerator HideTipTimer () {
        const float TIP_SHOW_DURATION = 2;
        const float TIP_HIDE_DURATION = 0.2f;
        GameObject panel = GameUtils.FindDeepChild(MainPanel, "QuestTipPanel");
        while (Time.time - tipShowTime < TIP_SHOW_DURATION) {
            if (!panel.activeSelf) {
                yield break;
            }
            yield return null;
        }
        CanvasGroup cg = panel.GetComponent<CanvasGroup>();
        Transform innerPanel = GameUtils.FindDeepChild(panel.transform, "InnerPanel");
        float p = 0f;
        float fromA = cg.alpha;
        float fromS = innerPanel.localScale.x;

        do {
            p += Time.deltaTime;
            cg.alpha = Mathf.Lerp(fromA, 0f, p / TIP_HIDE_DURATION);
            // The scale uses p / 0.12 and not the 0.2 s fade time, so the panel is fully shrunk
            // before the fade ends.
            innerPanel.localScale = Vector3.one * Mathf.Lerp(fromS, 0.0f, GameUtils.EaseSigmoid(p / 0.12f, 1f, 0.5f));
            yield return null;
        } while (p < TIP_HIDE_DURATION);

        panel.SetActive(false);

        // In a tutorial color step, ShowOnboarding only points at the tip button. Closing the tip
        // is what starts the full overlay, unless it is already active.
        if (currentLevelData.isTutorial && state == State.ColorSelect && !QuestOnboardPanelOverlay.activeSelf) {
            StartCoroutine(InitOnboardCR());
        }
    }

    /// <summary>
    /// Shared by TipShowCR and HideTipTimer; both measure the tip's age from this timestamp.
    /// </summary>
    private float tipShowTime = 0f;
    /// <summary>
    /// Fades the tip in over 0.2 s, based on time since tipShowTime. At 0.1 s, p = 0.5, so alpha is
    /// 0.5 and scale is still 0.8. At 0.2 s, alpha and scale both reach 1 and the loop ends.
    /// </summary>
    private IEnumerator TipShowCR () {
        const float TIP_SHOW_DURATION = 0.2f;
        GameObject QuestTipPanel = GameUtils.FindDeepChild(MainPanel, "QuestTipPanel");
        CanvasGroup cg = QuestTipPanel.GetComponent<CanvasGroup>();
        Transform innerPanel = GameUtils.FindDeepChild(QuestTipPanel.transform, "InnerPanel");
        float p = 0f;
        while (QuestTipPanel.activeSelf) {
            p = (Time.time - tipShowTime) / TIP_SHOW_DURATION;
            cg.alpha = Mathf.Lerp(0f, 1f, p);
            // The scale only starts growing after half of the fade. Lerp clamps, so p*2-1 below 0
            // stays at 0.8.
            innerPanel.localScale = Vector3.one * Mathf.Lerp(0.8f, 1, p * 2 - 1);
            yield return null;
            if (p >= 1) { yield break; }
        }
    }

    /// <summary>
    /// Hides the onboarding description and the arrow to the tip button, since the player has found
    /// the tip.
    /// </summary>
    public void ShowTip () {
        GameUtils.FindDeepChild(QuestOnboardPanel, "DescPanel").SetActive(false);
        tipShowTime = Time.time;
        GameUtils.FindDeepChild(MainPanel, "QuestTipPanel").SetActive(true);
        StartCoroutine(TipShowCR());
        GameUtils.FindDeepChild(QuestTipButtonPanel, "ArrowAnchor").SetActive(false);

        string eventName = "QuestTip";
        Dictionary<string, object> dict = new Dictionary<string, object>();
        dict.Add("levelIndex", currentLevelIndex.ToString());
        dict.Add("levelName", currentLevelData.levelName);
        Slimer.AnalyticsEvent(eventName, dict);
    }

    /// <summary>
    /// In the color step, only the description and an arrow to the tip button are shown; the
    /// overlay comes after the tip is closed. In the other steps the overlay starts at once.
    /// </summary>
    void ShowOnboarding () {
        bool arrowToTipButton = state == State.ColorSelect; 
        GameObject Arrow = GameUtils.FindDeepChild(QuestTipButtonPanel, "ArrowAnchor");
        QuestOnboardPanel.SetActive(true);
        QuestOnboardPanelOverlay.SetActive(false);
        Arrow.SetActive(false);

        if (arrowToTipButton) {
            GameUtils.FindDeepChild(QuestOnboardPanel, "DescPanel").SetActive(true);
            SetWorldPosByRectTransformCenter(Arrow.transform, GameUtils.FindDeepChild(QuestTipButtonPanel, "TipButtonSlime").GetComponent<RectTransform>());
            Arrow.SetActive(true);   
        } else {
            StartCoroutine(InitOnboardCR());         
        }
    }

    /// <summary>
    /// Builds the tutorial overlay. It clears old clones, waits a frame, clones the correct option
    /// button onto the overlay with its tutorial background, points the arrow at it, then waits 3 s
    /// and fades the arrow in.
    /// </summary>
    protected IEnumerator InitOnboardCR() {
        Transform Clones = GameUtils.FindDeepChild(QuestOnboardPanelOverlay, "Clones").transform;
        GameUtils.FindDeepChild(QuestOnboardPanel, "DescPanel").SetActive(false);
        foreach (Transform child in Clones) {
            Destroy(child.gameObject);
        }

        Image Arrow = GameUtils.FindDeepChild(QuestOnboardPanelOverlay, "Arrow").GetComponentInChildren<Image>(true); // the overlay is still inactive here
        Arrow.SetAlpha(0f);

        // Make sure clone images of buttons are already destroyed
        yield return null;

        CreateElementButton button = null;
        QuestOnboardPanelOverlay.SetActive(true);
        Text Description = GameUtils.FindDeepChild(QuestOnboardPanelOverlay, "Description").GetComponent<Text>();
        GameObject ArrowAnchor = GameUtils.FindDeepChild(QuestOnboardPanelOverlay, "ArrowAnchor");
        ArrowAnchor.SetActive(true);

        switch (state) {
            case State.ProtoSelect:
                // Only active buttons are searched, so the answer must be among the options
                // ShowProtoSelection enabled. If it is not, Find returns null and the error branch
                // below logs it.
                button = GameUtils.FindDeepChildren<CreateElementButton>(MainPanel.transform).Find(b => b.gameObject.activeSelf && b.createElement.name == currentLevelData.protoAnswer);
                GameObject TipSlimeLabel = GameUtils.FindDeepChild(QuestOnboardPanelOverlay, "TipSlimeLabel");
                Text TipSlimeLabelText = TipSlimeLabel.GetComponent<Text>();
                Description.text = "What is the slime type?";
                break;
            case State.ColorSelect:
                button = GameUtils.FindDeepChildren<CreateElementButton>(MainPanel.transform).Find(b => b.gameObject.activeSelf && b.createElement.name == currentLevelData.protoColorAnswer);
                Description.text = "软泥究竟是什么颜色呢?";
                break;
            case State.ChildrenSelect:
                button = GameUtils.FindDeepChildren<CreateElementButton>(MainPanel.transform).Find(b => b.gameObject.activeSelf && b.createElement.name == currentLevelData.decoAnswer);
                Description.text = "为软泥添加装饰";
                break;
        }

        if (button != null) {
            // The element is copied across explicitly after Instantiate.
            CreateElementButton clone = Instantiate(button);
            clone.createElement = button.createElement;
            clone.ShowTutorialBG = true;
            // The copy is placed at the original's world position and scale, so it sits exactly
            // over the real button.
            clone.transform.SetParent(Clones);
            clone.transform.position = button.transform.position;
            clone.transform.localScale = button.transform.localScale;
            SetWorldPosByRectTransformCenter(ArrowAnchor.transform, clone.GetComponent<RectTransform>());
        }
        else {
            Debug.LogError("Cant find correct button to clone.");
        }

        yield return new WaitForSeconds(3);

        // Fades the arrow in linearly over 0.6 s, then sets it to full opacity in case the last
        // frame fell short.
        for (float p = 0; p < QuestManager.SPLASH_FADE_OUT_TIME; p += Time.deltaTime) {
            Arrow.SetAlpha(p / QuestManager.SPLASH_FADE_OUT_TIME);
            yield return null;
        }
        Arrow.SetAlpha(1f);
    }

    /// <summary>
    /// World corners 0 and 2 are the bottom-left and top-right, so their midpoint is the rect's
    /// center. Corners (100,50) and (300,150) give (200,100). Only x and y change, and t is moved
    /// last among its siblings so it draws on top.
    /// </summary>
    private static void SetWorldPosByRectTransformCenter(Transform t, RectTransform rt) {
        Vector3[] cs = new Vector3[4];
        rt.GetWorldCorners(cs);

        Vector3 p = t.position;
        t.SetAsLastSibling();
        p.x = (cs[0].x + cs[2].x) * 0.5f;
        p.y = (cs[0].y + cs[2].y) * 0.5f;
        t.position = p;
    }

    //=== Challenge

    protected void PreviewAnswer () {
        previewPlayed = false;

        // RecipeData
        recipeData = new SlimeRecipeData();

        // Let's set the answer
        slimer.SetViewMode(Slimer.SlimeViewMode.FullScreen);
        slimer.ChangeSlime(currentLevelData.protoAnswer);
        recipeData.proto = currentLevelData.protoAnswer;
        recipeData.color = currentLevelData.protoColorAnswer;
        Color c;
        // A "None" color answer means the base element's own color is used.
        if (currentLevelData.protoColorAnswer != "None") {
            c = CreateData.Instance.allProtoColors[currentLevelData.protoColorAnswer].color;
        } else {
            c = CreateData.Instance.allProtos[currentLevelData.protoAnswer].color;
        }
        slimer.ChangeSlimeColor(c);

        // Decorations and colors
        if (currentLevelData.HasDecoOptions && currentLevelData.decoAnswer != "None") {
            // Let's create children temporarily
            SlimeData slimedata = SlimeStorage.GetSlimeData(currentLevelData.decoAnswer);
            // The two decorations are applied with different flags, true for the first and false
            // for the second.
            slimedata.ApplyChildren(slimer, true);
            SlimeCreator.ChangePhysicsSpeedByChild(slimer, slimedata);
            CreateElementDeco element = CreateData.Instance.allDecos[currentLevelData.decoAnswer];
            if (element.childOverrideSound) {
                slimedata.ApplyAudio(slimer);
            }
            // Copies each answer color onto the matching child material and keeps the material's
            // alpha. It stops when the palette has more entries than there are materials. A
            // default color uses auto-coloring only if the decoration allows it.
            if (slimer.CurDeco.childMaterials != null) {
                CreateElementDecoColor colorAnswer = CreateData.Instance.allDecoColors[currentLevelData.decoColorAnswer];
                if (!colorAnswer.defaultColor) {
                    for (int i = 0; i < colorAnswer.colors.Count; i++) {
                        if (slimer.CurDeco.childMaterials.Length <= i) { break; }
                        Color newColor = colorAnswer.colors[i];
                        newColor.a = slimer.CurDeco.childMaterials[i].color.a; // preserve alpha
                        slimer.CurDeco.childMaterials[i].color = newColor;
                    }
                } else if (element.childAutoColor){
                    ApplyAutoColor ();
                }
            }
        }
        // currentDecoIndex is advanced before the second decoration is applied, and the following
        // CurDeco accesses come after that.
        if (currentLevelData.HasDecoOptions2 && currentLevelData.decoAnswer2 != "None") {
            // Let's create children temporarily
            slimer.currentDecoIndex++;
            SlimeData slimedata = SlimeStorage.GetSlimeData(currentLevelData.decoAnswer2);
            slimedata.ApplyChildren(slimer, false);
            SlimeCreator.ChangePhysicsSpeedByChild(slimer, slimedata);
            CreateElementDeco element = CreateData.Instance.allDecos[currentLevelData.decoAnswer2];
            if (element.childOverrideSound) {
                slimedata.ApplyAudio(slimer);
            }
            if (slimer.CurDeco.childMaterials != null) {
                CreateElementDecoColor colorAnswer = CreateData.Instance.allDecoColors[currentLevelData.decoColorAnswer2];
                if (!colorAnswer.defaultColor) {
                    for (int i = 0; i < colorAnswer.colors.Count; i++) {
                        if (slimer.CurDeco.childMaterials.Length <= i) { break; }
                        Color newColor = colorAnswer.colors[i];
                        newColor.a = slimer.CurDeco.childMaterials[i].color.a; // preserve alpha
                        slimer.CurDeco.childMaterials[i].color = newColor;
                    }
                } else if (element.childAutoColor) {
                    ApplyAutoColor();
                }
            }
        }
        // Creates all the child objects at once, so the preview shows the finished decorations.
        slimer.CreateAllChildObjects();
    }

    /// <summary>
    /// Hides the finger hint and asks the player to confirm leaving.
    /// </summary>
    public void OnQuestCancel() {
        FingerPanel.Instance.Hide();
        GameUtils.FindDeepChild(MainPanel, "QuestCancelPanel").SetActive(true);
    }

    /// <summary>
    /// Setting Inactive here makes every running stir coroutine see IsActive as false on its next
    /// check. They then restore the slime and do not advance.
    /// </summary>
    public void OnQuestCancelConfirm() {
        StartCoroutine(QuestFinalizeCR(true));
        SetState(State.Inactive);
    }

    /// <summary>
    /// The finalization hook registered with Slimer. It returns false when no quest is running and
    /// true when it has started tearing one down.
    /// </summary>
    public bool OnQuestFinalize() {
        if (!IsActive) {
            return false;
        }
        StartCoroutine(QuestFinalizeCR(false));
        Economics.Instance.AddCredits(0, "other", true);
        SetState(State.Inactive);
        return true;
    }

    //=== Flow

    protected void ShowProtoSelection() {
        if (!currentLevelData.HasProtoOptions) {
            CreateElementProto proto = CreateData.Instance.allProtos[currentLevelData.protoAnswer];
            fastStir = true;
            SetState(State.ProtoStir);
            StartCoroutine(CreateProtoWithAnimation(proto, 1f, true));
            return;
        }
        SetState(State.ProtoSelect);
        // Includes inactive buttons, then enables only those whose element name is in the level's
        // options.
        var buttons = GameUtils.FindDeepChild(MainPanel, "QuestProtoPanel").GetComponentsInChildren<CreateElementButton>(true);
        foreach (var button in buttons) {
            button.gameObject.SetActive(currentLevelData.protoOptions.Contains(button.createElement.name));
        }
        GameUtils.FindDeepChild(MainPanel, "ProtosScrollRect").GetComponent<QuestHorizontalList>().FixList();
        if (currentLevelData.isTutorial) {
            ShowOnboarding();
        }
    }

    /// <summary>
    /// A level without color options goes straight to the decoration step.
    /// </summary>
    protected void ShowProtoColorsSelection() {
        if (!currentLevelData.HasProtoColorOptions) {
            ShowDecoSelection();
            return;
        }
        SetState(State.ColorSelect);
        var buttons = GameUtils.FindDeepChild(MainPanel, "QuestColorPanel").GetComponentsInChildren<CreateElementButton>(true);
        foreach (var button in buttons) {
            button.gameObject.SetActive(currentLevelData.protoColorOptions.Contains(button.createElement.name));
        }
        GameUtils.FindDeepChild(MainPanel, "ColorScrollRect").GetComponent<QuestHorizontalList>().FixList();
        if (currentLevelData.isTutorial) {
            ShowOnboarding();
        }
    }

    /// <summary>
    /// The option list depends on which decoration slot is being filled. An empty list ends the
    /// level at the summary.
    /// </summary>
    protected void ShowDecoSelection() {
        var options = slimer.currentDecoIndex == 0 ? currentLevelData.decoOptions : currentLevelData.decoOptions2;
        if (options.Count == 0) {
            ShowSummary();
        } else {
            SetState(State.ChildrenSelect);
            string text = "选择装饰品";
            // The slot number is added only for levels with a second decoration, so the first
            // prompt reads #1 and the second #2.
            if (currentLevelData.HasDecoOptions2) {
                text = text + " #" + (slimer.currentDecoIndex + 1);
            }
            GameUtils.FindDeepChild(MainPanel, "QuestChildrenText").GetComponent<Text>().text = text;
            var buttons = GameUtils.FindDeepChild(MainPanel, "QuestChildrenPanel").GetComponentsInChildren<CreateElementButton>(true);
            foreach (var button in buttons) {
                button.gameObject.SetActive(options.Contains(button.createElement.name));
            }
            GameUtils.FindDeepChild(MainPanel, "ChildrenScrollRect").GetComponent<QuestHorizontalList>().FixList();
            if (currentLevelData.isTutorial) {
                ShowOnboarding();
            }
        }
    }

    /// <summary>
    /// Records the pick and stirs for 10 s times StirDurationFactor. The chosen base is shown even
    /// if it is wrong.
    /// </summary>
    public void OnQuestProto(CreateElementButton button) {
        MIVEDEX.AdManager.Instance.OpenAd("extra_win");
        var givenProto = button.Proto;
        userAnswers.protoAnswer = givenProto.name;
        fastStir = false;
        SetState(State.ProtoStir);
        StartCoroutine(CreateProtoWithAnimation(givenProto, 10f * StirDurationFactor));
    }

    /// <summary>
    /// Saves the slimer's physics, audio and material values and sets stir values. It pours the
    /// slime in, then runs three parts of duration/3 each. Time only counts while a finger is down,
    /// unless skipStir is set. The finally block restores everything and opens the color step. For
    /// duration 10, each part is 3.33 s and the slider shows total/10.
    /// </summary>
    private IEnumerator CreateProtoWithAnimation (CreateElementProto ce, float duration, bool skipStir = false) {
        yield return null;

        slimer.ChangeSlime(ce.name);
        Color newColor;
        // If the color will be chosen later, or the answer is "None", the base's own color is
        // used. Otherwise the level's fixed color answer is applied now, since no color step will
        // follow.
        if (currentLevelData.HasProtoColorOptions || currentLevelData.protoColorAnswer == "None") {
            newColor = ce.color;
        } else {
            newColor = CreateData.Instance.allProtoColors[currentLevelData.protoColorAnswer].color;
        }
        slimer.ChangeSlimeColor(newColor);
        Material mat = GetComponent<MeshRenderer>().material;
        float rmc = slimer.relativeMovementConstraint;
        bool ifds = slimer.isFixedDuringSwipe;
        float ps = slimer.physicsSpeed;
        float rl = slimer.refractionLevel;
        float aup = slimer.audioSlimeMove.pitch;
        float startPitch = slimer.audioSlimeMove.pitch * 0.8f;
        float tf = slimer.tightnessFactor;
        float nv = mat.GetFloat("_BumpScale");
        Vector3 pos = Vector3.zero;
        try {
            StirSlider.Reset(0);
            // The stir hint is shown only for long stirs, not for the 1 s automatic one.
            if (duration > 3) {
                FingerPanel.Instance.StirSample(3f);
            }

            // Starts the bump scale at zero, so the surface looks flat and gains relief in parts
            // two and three.
            float startNormalValue = nv * 0f;

            mat.SetFloat("_BumpScale", startNormalValue);
            slimer.audioSlimeMove.pitch = startPitch;

            Vector3 startPos = pos + new Vector3(0f, 0f, 6.5f);
            float PART_DURATION = duration / 3f;
            slimer.relativeMovementConstraint = 0.06f;
            slimer.isFixedDuringSwipe = false;
            slimer.physicsSpeed = 1;
            slimer.refractionLevel = 1.2f;
            slimer.tightnessFactor = 1f;
            // The pour ends 75% of the way from z 6.5 to the origin, at z 1.625. With skipStir it
            // goes straight to the origin.
            Vector3 partFill = skipStir ? pos : Vector3.Lerp(startPos, pos, 0.75f);

            // Wait for finger up event
            if (IsActive) yield return null;
            if (IsActive) yield return null;
            float d = 0f;
            slimer.audioPour.Play();
            float preStirDuration = skipStir ? 0.7f : 2f;
            // The pour runs for a fixed time whether or not a finger is down. The square root
            // eases it out: halfway through the time, it has covered 0.707 of the distance.
            while (d < preStirDuration) {
                if (!IsActive) break;
                d += Time.deltaTime;
                // In the editor, holding Left Shift adds 5 s per frame so each phase ends almost
                // at once. The same shortcut appears in every loop below.
                if (GameUtils.isEditorLeftShift) {
                    d += 5f;
                }
                transform.position = Vector3.Lerp(startPos, partFill, Mathf.Pow(d / preStirDuration, 0.5f));
                yield return null;
            }

            InitStirPanel(!skipStir, "TextProto");

            float total = 0f;
            d = 0f;
            // Part one only fills the slider; the slime does not change yet.
            while (d < PART_DURATION) {
                if (!IsActive) break;
                // Dont count the time if finger is not down.
                // This gives more freedom to child shape.
                if (skipStir || slimer.IsFingerActive) {
                    d += Time.deltaTime;
                    total += Time.deltaTime;
                }
                if (GameUtils.isEditorLeftShift) {
                    d += 5f;
                }
                StirSlider.Set(total / duration, true);
                yield return null;
            }

            d = 0;
            // Part two brings refraction back to its saved value and bump to 70%. It moves the
            // slime halfway to the origin and raises the pitch through the first half of its
            // range.
            while (d < PART_DURATION) {
                if (!IsActive) break;
                if (skipStir || slimer.IsFingerActive) {
                    d += Time.deltaTime;
                    total += Time.deltaTime;
                }
                if (GameUtils.isEditorLeftShift) {
                    d += 5f;                    
                }
                slimer.refractionLevel = Mathf.Lerp(1.2f, rl, d / PART_DURATION);
                transform.position = Vector3.Lerp(partFill, (pos + partFill) / 2f, GameUtils.EaseSigmoid(d / PART_DURATION, 10f, 0.5f));
                slimer.audioSlimeMove.pitch = Mathf.Lerp(startPitch, aup, d / PART_DURATION / 2f);
                mat.SetFloat("_BumpScale", Mathf.Lerp(startNormalValue, nv * 0.7f, d / PART_DURATION));
                StirSlider.Set(total / duration, true);
                yield return null;
            }

            // Snaps exact values between parts, so an early break or a large final step cannot
            // leave the material part-way.
            mat.SetFloat("_BumpScale", nv);
            slimer.refractionLevel = rl;
            d = 0;
            // Part three eases physics speed toward the saved speed, but not below 0.38. It
            // restores tightness and the rest of the pitch and bump, and finishes moving the slime
            // to the origin.
            while (d < PART_DURATION) {
                if (!IsActive) break;
                if (skipStir || slimer.IsFingerActive) {
                    d += Time.deltaTime;
                    total += Time.deltaTime;
                }
                if (GameUtils.isEditorLeftShift) {
                    d += 5f;
                }
                slimer.physicsSpeed = Mathf.Lerp(1, Mathf.Max(ps, 0.38f), d / PART_DURATION);
                slimer.audioSlimeMove.pitch = Mathf.Lerp(startPitch, aup, 0.5f + d / PART_DURATION / 2f);
                slimer.tightnessFactor = Mathf.Lerp(1f, tf, d / PART_DURATION);
                mat.SetFloat("_BumpScale", Mathf.Lerp(nv * 0.7f, nv, d / PART_DURATION));
                transform.position = Vector3.Lerp((pos + partFill) / 2f, pos, GameUtils.EaseSigmoid(d / PART_DURATION, 10f, 0.5f));
                StirSlider.Set(total / duration, true);
                yield return null;
            }
            // Fills the slider and holds it for SLIDER_DELAY (0.8 s) so the player sees it
            // complete.
            if (IsActive) {
                StirSlider.Finish();
                for (float p = 0f; p < SLIDER_DELAY; p += Time.deltaTime) {
                    if (!IsActive || GameUtils.isEditorLeftShift) break;
                    yield return null;
                }
            }
        } finally {
            // The finally block runs on normal completion, on an early exit after deactivation and
            // on an exception. In all cases it restores the saved values, closes the stir panel
            // and releases the fingers. It moves on only while the quest is still active.
            slimer.relativeMovementConstraint = rmc;
            slimer.isFixedDuringSwipe = ifds;
            slimer.physicsSpeed = ps;
            slimer.refractionLevel = rl;
            slimer.tightnessFactor = tf;
            slimer.audioSlimeMove.pitch = aup;
            transform.position = pos;
            mat.SetFloat("_BumpScale", nv);
            InitStirPanel(false);
            slimer.DisableFingers();
            if (IsActive) {
                ShowProtoColorsSelection();
            }
        }
    }

    /// <summary>
    /// A "None" color skips the animation and gives a short pause. Any other color stirs for 10 s
    /// times StirDurationFactor.
    /// </summary>
    public void OnQuestColor(CreateElementButton button) {
        MIVEDEX.AdManager.Instance.OpenAd("extra_win");
        userAnswers.protoColorAnswer = button.Color.name;
        SetState(State.ColorStir);
        if (button.Color.name == "None") {
            StartCoroutine(CreateColorNoneCR());
        } else {
            StartCoroutine(CreateColorWithAnimation(button.Color.color, 10f * StirDurationFactor));
        }
    }

    private ParticleSystem colorParticles;
    private Texture2D levelSlimeIcon;
    private CreateElementDecoColor selectedDecoColor;
    protected SlimeRecipeData recipeData;
    protected string recipeDecoName;
    protected string recipeDecoColor;
    protected string recipeDecoColorReal;
    
    /// <summary>
    /// Waits 0.5 s, or less if the quest ends or the editor shortcut is held, then opens the
    /// decoration step even if the quest was cancelled.
    /// </summary>
    IEnumerator CreateColorNoneCR() {
        float endTime = Time.time + 0.5f;
        while (Time.time < endTime) {
            if (!IsActive || GameUtils.isEditorLeftShift) break;
            yield return null;
        }
        ShowDecoSelection();
    }

    /// <summary>
    /// Computes the final texture by applying the color and then restoring the old pixels. It adds
    /// a second "Spot" material that spreads the color as the finger stirs. At the midpoint it
    /// writes the final pixels, then fades the overlay out and removes it.
    /// </summary>
    IEnumerator CreateColorWithAnimation (Color newColor, float duration) {
        float rmc = slimer.relativeMovementConstraint;
        float ps = slimer.physicsSpeed;
        bool ifds = slimer.isFixedDuringSwipe;
        ParticleSystem pts = colorParticles;
        try {
            FingerPanel.Instance.StirSample(3f);
            Renderer rend = GetComponent<Renderer>();
            var tx = (Texture2D)rend.material.mainTexture;
            // ChangeSlimeColor writes into the texture, so it is read before and after. The before
            // pixels are put back so the change can be revealed gradually.
            Color[] pixelsBefore = tx.GetPixels();
            slimer.ChangeSlimeColor(newColor);
            Color[] pixelsAfter = tx.GetPixels();
            tx.SetPixels(pixelsBefore);
            tx.Apply();

            // Wait for finger up event
            if (IsActive) yield return null;

            // The effect expects exactly one material before adding its own. With more it stops,
            // and the finally block still restores and moves on.
            if (rend.materials.Length > 1) {
                Debug.LogWarning("Expected material count is 1");
                yield break;
            }
            // Copies the existing materials into a one-larger array; the overlay goes in the last
            // slot.
            Material[] newRend = new Material[rend.materials.Length + 1];
            int i = 0;
            for (; i < rend.materials.Length; i++) {
                newRend[i] = rend.materials[i];
            }

            slimer.relativeMovementConstraint = 0.06f;
            slimer.isFixedDuringSwipe = false;
            slimer.physicsSpeed = Mathf.Max(ps, 0.38f);

            const float MAX_ALPHA = 0.6f;
            Material colormat = Instantiate(Resources.Load<Material>("Materials/Spot"));
            var colorHSV = GameUtils.GetColorHSV(newColor);
            // Makes the overlay color stronger: saturation ×1.7 and value (V − 0.2) × 2. V 0.7
            // becomes 1.0 and V 0.5 becomes 0.6.
            Color finalColor = Color.HSVToRGB(colorHSV[0], colorHSV[1] * 1.7f, (colorHSV[2] - 0.2f) * 2f);
            colormat.color = finalColor;
            colormat.SetFloat("_AlphaFactor", MAX_ALPHA);
            newRend[i] = colormat;
            rend.materials = newRend;

            colorParticles.gameObject.SetActive(true);
            var main = pts.main;
            var particleColor = finalColor;
            particleColor.a = 0.4f;
            main.startColor = particleColor;
            pts.Stop();

            float PART_DURATION = duration / 2f;
            float d = 0f;

            // Trigger one splash sound immediately
            slimer.vecData[slimer.vi(slimer.xmid, slimer.ymid)].velocity += new Vector3(0f, 0f, 0.2f);
            GameUtils.SetWorldPosVals(slimer.audioDrip.transform, transform.position.x, transform.position.y);
            slimer.audioDrip.Play();

            // First half of the animation, if we dont wait for it
            while (d < 1) {
                if (!IsActive) break;
                float mainScale = Mathf.Lerp(20, 4, Mathf.Pow(d / 1, 0.04f));
                colormat.mainTextureScale = new Vector2(mainScale, mainScale);
                // The offset (1 − scale)/2 keeps the scaled texture centered. A scale of 4 gives
                // an offset of −1.5.
                float mainOffset = (1f - mainScale) * 0.5f;
                colormat.mainTextureOffset = new Vector2(mainOffset, mainOffset);
                SlimeCreator.UpdateParticles(pts);
                yield return null;

                d += Time.deltaTime;
                if (GameUtils.isEditorLeftShift) {
                    d += 5f;
                }
            }

            InitStirPanel(true, "TextColor");
            StirSlider.Reset(0);
            float total = 0f;
            d = 0;
            // Without a finger the stir still creeps on at 5% speed, so this half can end without
            // touching the slime.
            while (d < PART_DURATION) {
                if (!IsActive) break;
                // Dont count the time if finger is not down.
                // This gives more freedom to child shape.
                if (slimer.IsFingerActive) {
                    total += Time.deltaTime;
                    d += Time.deltaTime;
                } else {
                    total += Time.deltaTime * 0.05f;
                    d += Time.deltaTime * 0.05f;
                }
                if (GameUtils.isEditorLeftShift) {
                    d += 5f;
                }
                float mainScale = Mathf.Lerp(4f, 0.6f, GameUtils.EaseSigmoid(d / PART_DURATION, 3f, -1));
                colormat.mainTextureScale = new Vector2(mainScale, mainScale);
                float mainOffset = (1f - mainScale) * 0.5f;
                colormat.mainTextureOffset = new Vector2(mainOffset, mainOffset);
                const float FACTOR_OFFSET = 0.25f;
                const float FACTOR_ALPHA = 0.95f;
                // Alpha rises from 0.6 to 0.95 only in the last quarter of this half. With
                // PART_DURATION 5 the ramp starts at d = 3.75, and at d = 4.375 yfactor is 0.5.
                float yfactor = Mathf.Clamp01((d - PART_DURATION * (1-FACTOR_OFFSET)) / (PART_DURATION * FACTOR_OFFSET));
                colormat.SetFloat("_AlphaFactor", Mathf.Lerp(MAX_ALPHA, FACTOR_ALPHA, yfactor));
                SlimeCreator.UpdateParticles(pts);
                StirSlider.Set(total / duration, true);
                yield return null;
            }


            // Revert particles to base because they dont
            // reach the part that was created with shader.
            tx.SetPixels(pixelsAfter);
            tx.Apply();
            pts.Stop();

            // Second half
            d = 0;
            // The second half counts only finger-down time and fades the overlay from 0.95 to 0,
            // revealing the real texture below.
            while (d < PART_DURATION) {
                if (!IsActive) break;
                if (slimer.IsFingerActive) {
                    total += Time.deltaTime;
                    d += Time.deltaTime;
                }
                if (GameUtils.isEditorLeftShift) {
                    d += 5f;
                }                
                colormat.SetFloat("_AlphaFactor", Mathf.Lerp(0.95f, 0, GameUtils.EaseSigmoid(d / PART_DURATION, 8f, 0.3f)));
                StirSlider.Set(total / duration, true);
                yield return null;
            }


            // Drops the last material, the overlay added above, to restore the original list.
            newRend = new Material[rend.materials.Length - 1];
            i = 0;
            for (; i < newRend.Length; i++) {
                newRend[i] = rend.materials[i];
            }
            rend.materials = newRend;

            if (IsActive) {
                StirSlider.Finish();
                for (float p = 0f; p < SLIDER_DELAY; p += Time.deltaTime) {
                    if (!IsActive || GameUtils.isEditorLeftShift) break;
                    yield return null;
                }
            }
        } finally {
            // The particles are always stopped and hidden. The slimer values are restored and the
            // flow continues only while active.
            pts.Stop();
            pts.gameObject.SetActive(false);
            if (IsActive) {
                slimer.relativeMovementConstraint = rmc;
                slimer.isFixedDuringSwipe = ifds;
                slimer.physicsSpeed = ps;
                InitStirPanel(false);
                slimer.DisableFingers();
                ShowDecoSelection();        
            }
        }
    }

    /// <summary>
    /// Removes the newest entry in slimer.decoData and closes the color panel. In a tutorial the
    /// onboarding overlays come back, since OnQuestChildren hid them.
    /// </summary>
    public void OnQuestChildrenColorClose() {
        if (slimer.decoData.Count > 0) {
            slimer.decoData.RemoveAt(slimer.decoData.Count - 1);
        }
        GameUtils.FindDeepChild(MainPanel, "QuestChildrenColorPanel").SetActive(false);
        if (currentLevelData.isTutorial) {
            QuestOnboardPanel.SetActive(true);
            QuestOnboardPanelOverlay.SetActive(true);
        }
    }

    /// <summary>
    /// Stores the pick in the slot given by currentDecoIndex. "None", or a decoration whose
    /// temporary children have no materials, skips the color panel. Otherwise it fills the panel's
    /// option buttons and preview and selects a starting color.
    /// </summary>
    public void OnQuestChildren(CreateElementButton button) {
        MIVEDEX.AdManager.Instance.OpenAd("extra_win");
        var givenDeco = button.Deco;
        var panel = GameUtils.FindDeepChild(MainPanel, "QuestChildrenColorPanel");
        selectedDecoColor = null; // same as none

        if (slimer.currentDecoIndex == 0) {
            userAnswers.decoAnswer = givenDeco.name;
        } else {
            userAnswers.decoAnswer2 = givenDeco.name;
        }
        if (givenDeco.name == "None") {
            OnQuestChildColorDone();
            return;
        }
        SlimeStorage.GetSlimeData(givenDeco.name).ApplyChildrenTemp(slimer); // create temp child objects
        if (slimer.CurDeco.childMaterials == null || slimer.CurDeco.childMaterials.Length == 0) {
            OnQuestChildColorDone();
            return;
        }

        GameObject preview = GameUtils.FindDeepChild(panel, "Preview");
        CreateElementButton[] panelButtons = panel.GetComponentsInChildren<CreateElementButton>(true);
        // The first button is the default entry. Its colors are overwritten below with the
        // decoration's own material colors, so picking it shows them.
        CreateElementButton def = panelButtons[0]; // default "None" color
        CreateElementButton first = null;
        CreateElementButton answer = null;
        string answerName;
        List<string> answerList;
        if (slimer.currentDecoIndex == 0) {
            answerName = currentLevelData.decoColorAnswer;
            answerList = currentLevelData.decoColorOptions;
        } else {
            answerName = currentLevelData.decoColorAnswer2;
            answerList = currentLevelData.decoColorOptions2;
        }
        // Shows only the listed color options. The first visible one is the starting choice, and
        // if none are visible, the answer button is used.
        foreach (var colorButton in panelButtons) {
            if (colorButton.DecoColor.name == answerName) {
                answer = colorButton;
            }
            if (answerList.Contains(colorButton.DecoColor.name)) {
                colorButton.gameObject.SetActive(true);
                first = first ?? colorButton;
            } else {
                colorButton.gameObject.SetActive(false);
            }
        }
        first = first ?? answer;

        bool hasColorOptions;
        if (slimer.currentDecoIndex == 0) {
            hasColorOptions = currentLevelData.HasDecoColorOptions;
        } else {
            hasColorOptions = currentLevelData.HasDecoColorOptions2;
        }
        // For a single-color decoration, or a slot without color options, the list is hidden and
        // the level's color answer is stored as the player's.
        bool noColorOptions = givenDeco.childSingleColor || !hasColorOptions;
        GameUtils.FindDeepChild(panel, "ChildColorScollRect").SetActive(!noColorOptions);
        GameUtils.FindDeepChild(panel, "TitleChoose").SetActive(!noColorOptions);
        GameUtils.FindDeepChild(panel, "TitleNoChoose").SetActive(noColorOptions);
        if (noColorOptions) {
            if (slimer.currentDecoIndex == 0) {
                userAnswers.decoColorAnswer = currentLevelData.decoColorAnswer;
            } else {
                userAnswers.decoColorAnswer2 = currentLevelData.decoColorAnswer2;
            }
        }

        // Fills preview slots D0 to D2 from up to three child materials, with textures and opaque
        // colors (white when auto-colored). Unused slots are hidden. Alpha is set to 0 so
        // ChangeChildColorGrad fades them in.
        for (int i = 0; i < 3; i++) {
            Color c = Color.clear;
            Texture tex = null;
            if (slimer.CurDeco.childMaterials.Length > i) {
                Material mat = slimer.CurDeco.childMaterials[i];
                c = mat.color;
                tex = mat.mainTexture;
                c.a = 1f;
                if (givenDeco.childAutoColor) {
                    c = Color.white;
                }
            }
            def.DecoColor.colors[i] = c;
            Color cx = c;
            cx.a = 0f;
            foreach (var elem in GameUtils.FindDeepChildren(preview.transform, "D" + i)) {
                if (elem.childCount > 0) {
                    // Maps childScale 1 to 6 onto a preview scale of 0.4 to 1, clamped by Lerp. A
                    // childScale of 3.5 gives 0.7.
                    elem.localScale = Vector3.one * Mathf.Lerp(0.4f, 1f, (slimer.CurDeco.childScale - 1f) / 5f);
                }
                RawImage img = elem.GetComponent<RawImage>();
                img.texture = tex;
                img.color = cx;
                img.gameObject.SetActive(tex != null);
            }
        }
        // Starts the recipe entry with the default color. OnChangeChildColor replaces it when a
        // color is chosen.
        recipeDecoName = givenDeco.name;
        recipeDecoColor = def.DecoColor.name;
        recipeDecoColorReal = def.DecoColor.Hex;
        def.SetDecoColorData(def.DecoColor, string.Empty); // name doesn't matter here

        panel.SetActive(true);
        QuestOnboardPanel.SetActive(false);
        QuestOnboardPanelOverlay.SetActive(false);
        OnChangeChildColor(first);
        GameUtils.FindDeepChild(MainPanel, "ChildColorScollRect").GetComponent<QuestHorizontalList>().FixList();
    }

    /// <summary>
    /// Marks only the clicked button's Selector, stores the color for the current slot, fades the
    /// preview toward it and updates the recipe entry.
    /// </summary>
    public void OnChangeChildColor(CreateElementButton colorButton) {
        GameUtils.FindDeepChild(MainPanel, "QuestChildrenColorPanel").GetComponent<AudioSource>().Play();
        foreach (Transform tf in colorButton.transform.parent) {
            tf.Find("Selector").gameObject.SetActive(tf.gameObject == colorButton.gameObject);
        }
        selectedDecoColor = colorButton.DecoColor;
        if (slimer.currentDecoIndex == 0) {
            userAnswers.decoColorAnswer = colorButton.DecoColor.name;
        } else {
            userAnswers.decoColorAnswer2 = colorButton.DecoColor.name;
        }
    
        StartCoroutine(ChangeChildColorGrad());
        recipeDecoColor = selectedDecoColor.name;
        recipeDecoColorReal = selectedDecoColor.Hex;
    }

    /// <summary>
    /// Over 0.5 s, each frame lerps every preview image toward the selected color by
    /// (elapsed/0.5)². The step compounds from the current color. The last pass runs with elapsed ≥
    /// 0.5, so the factor is ≥ 1 and the color ends exact.
    /// </summary>
    IEnumerator ChangeChildColorGrad () {        
		GameObject preview = GameUtils.FindDeepChild(GameUtils.FindDeepChild(MainPanel, "QuestChildrenColorPanel"), "Preview");
		var elemLists = new List<Transform>[3];
        for (int j = 0; j < 3; j++) {
            elemLists[j] = GameUtils.FindDeepChildren(preview.transform, "D" + j);
        }
        float startTime = Time.time;
        float duration = 0.5f;
		do {
            yield return null;
            float percent = Mathf.Pow((Time.time - startTime) / duration, 2);
            for (int j = 0; j < 3; j++) {       
				foreach (var elem in elemLists[j]) {
					var rawimg = elem.GetComponent<RawImage>();
					rawimg.color = Color.Lerp(rawimg.color, selectedDecoColor.colors[j], percent);
				}
			}
		} while (Time.time - startTime < duration);
    }

    /// <summary>
    /// Applies the chosen colors to the current decoration's materials and starts the child
    /// creation for 300 × StirDurationFactor frames. Auto-color applies when the decoration allows
    /// it and the chosen color is the default.
    /// </summary>
    public void OnQuestChildColorDone() {
        SetState(State.ChildrenStir);
        bool autoColor = false;
        string decoAnswer;
        string decoColorAnswer;
        if (slimer.currentDecoIndex == 0) {
            decoAnswer = userAnswers.decoAnswer;
            decoColorAnswer = userAnswers.decoColorAnswer;
        } else {
            decoAnswer = userAnswers.decoAnswer2;
            decoColorAnswer = userAnswers.decoColorAnswer2;
        }
        // A deco without materials skipped the colour panel, so it has no colour answer.
        if (decoAnswer != "None" && decoColorAnswer != null) {
            var element = CreateData.Instance.allDecoColors[decoColorAnswer];
            autoColor = CreateData.Instance.allDecos[decoAnswer].childAutoColor && element.defaultColor;           
            if (!element.defaultColor && slimer.CurDeco.childMaterials != null) {
                for (int i = 0; i < 3; i++) {
                    if (slimer.CurDeco.childMaterials.Length <= i) { break; }
                    Color newColor = element.colors[i];
                    newColor.a = slimer.CurDeco.childMaterials[i].color.a; // preserve alpha
                    slimer.CurDeco.childMaterials[i].color = newColor;
                }
            }
        }
        CreateElementDeco ce = CreateData.Instance.allDecos[decoAnswer];
        StartCoroutine(CreateChildObjectsWithAnimation(ce.name, (int)(300f * StirDurationFactor), autoColor, ce.childOverrideSound));
    }

    /// <summary>
    /// Adds the pick to the recipe, applies audio and physics, then steps the creation enumerator
    /// while a finger is on the slime. The slider shows created over total children. The finally
    /// block restores the slimer and moves to the next slot or the summary.
    /// </summary>
    IEnumerator CreateChildObjectsWithAnimation (string childname, int frames, bool autoColor, bool overrideSound) {
        SetState(State.ChildrenStir);
        GameUtils.FindDeepChild(MainPanel, "QuestChildrenColorPanel").SetActive(false);
        if (childname != "None") {
            // First wait for a while
            yield return null;

            // Update recipe
            recipeData.decos.Add(recipeDecoName);
            recipeData.decoColors.Add(recipeDecoColor);
            recipeData.decoColorsReal.Add(recipeDecoColorReal);

            SlimeData cc = SlimeStorage.GetSlimeData(childname);
            if (autoColor) {
                cc.ApplyChildrenTemp(slimer); // we will save buffered ones
            }

            if (cc.ChildCount > 0) {
                if (overrideSound) {
                    cc.ApplyAudio(slimer);
                }
                SlimeCreator.ChangePhysicsSpeedByChild(slimer, cc);
            }
        }

        // One random factor from 0.8 to 1.2 is multiplied into the move, start and stop sounds.
        float startpitch = UnityEngine.Random.Range(0.8f, 1.2f);
        slimer.audioSlimeMove.pitch *= startpitch;
        slimer.audioSlimeStart.pitch *= startpitch;
        slimer.audioSlimeStop.pitch *= startpitch;
        float prevRelativeMovementConstraint = slimer.relativeMovementConstraint;
        bool prevIsFixedDuringSwipe = slimer.isFixedDuringSwipe;
        float prevPhysicsSpeed = slimer.physicsSpeed;
        float prevFingerPressStrength = slimer.fingerPressStrength;
        try {
            InitStirPanel(true, "TextChildren");
            StirSlider.Reset(0);
            FingerPanel.Instance.StirSample(3f);
            if (autoColor) {
                ApplyAutoColor();
            }

            slimer.relativeMovementConstraint = 0.01f;                    
            slimer.fingerPressStrength = 0;
            slimer.physicsSpeed = Mathf.Max(prevPhysicsSpeed, 0.38f);
            slimer.isFixedDuringSwipe = false;
            // Each MoveNext on this enumerator advances child creation by one step.
            var adder = slimer.CreateChildObjects(frames, true);
            float t = 0;
            int prevCount = 0;
            while (slimer.CurDeco != null && slimer.CurDeco.childCount != 0) {
                // If Slimer reports no active finger, it looks for any raw touch on the slime. A
                // touch found is registered and the creation is advanced by frames/40 + 1 steps at
                // once. With 300 frames that is 8 steps.
                if (!slimer.IsFingerActive) {
                    // skip children creation
                    bool hadFinger = false;
                    foreach (var finger in Lean.LeanTouch.Fingers) {
                        if (finger.Down && Slimer.IsTouchingSlime(finger)) {
                            hadFinger = true;
                            slimer.SetLatestFinger(finger);
                            break;
                        }
                    }
                    if (hadFinger) {
                        for (int i = 0; i <= frames / 40; i++) {
                            if (!IsActive) break;
                            adder.MoveNext();
                        }
                    } else {
                        yield return null;
                    }
                }
                // Waits until a finger is active, the editor shortcut is held or the quest ends.
                while (slimer.IsFingerActive == false && !GameUtils.isEditorLeftShift && IsActive) {
                    yield return null;
                }
                if (IsActive == false) break;
                if (!adder.MoveNext()) break;
                // When a child appears, a drip sound plays at its position at most every 1.2 s,
                // and its vertex gets a push.
                if (slimer.CurChildren != null && slimer.CurChildren.Count > prevCount) {
                    ChildSlime childslime = slimer.CurChildren[slimer.CurChildren.Count - 1];
                    if (!slimer.audioDrip.isPlaying && Time.time - t > 1.2f) {
                        var pos = childslime.go.transform.position;
                        GameUtils.SetWorldPosVals(slimer.audioDrip.transform, pos.x, pos.y);
                        slimer.audioDrip.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
                        slimer.audioDrip.Play();
                        t = Time.time;
                    }
                    slimer.vecData[childslime.v].velocity += new Vector3(0f, 0f, 0.2f);
                    prevCount = slimer.CurChildren.Count;
                }
                if (slimer.CurChildren == null || slimer.ChildObjectCount == 0) {
                    FingerPanel.Instance.StirSample(3f);
                } else {
                    StirSlider.Set((float)slimer.CurChildren.Count / slimer.ChildObjectCount, true);
                }
                if (!GameUtils.isEditorLeftShift && IsActive) yield return null;
            }

            // Leaves here when the decoration has no children or the quest ended. The finally
            // block still restores and advances.
            if (slimer.CurDeco == null || slimer.CurDeco.childCount == 0 || !IsActive) {
                yield break;
            }
            StirSlider.Finish();
            for (float p = 0f; p < SLIDER_DELAY; p += Time.deltaTime) {
                if (!IsActive || GameUtils.isEditorLeftShift) break;
                yield return null;
            }
        }
        finally {
            slimer.relativeMovementConstraint = prevRelativeMovementConstraint;
            slimer.isFixedDuringSwipe = prevIsFixedDuringSwipe;
            slimer.physicsSpeed = prevPhysicsSpeed;
            slimer.fingerPressStrength = prevFingerPressStrength;
            InitStirPanel(false);
            slimer.DisableFingers();
            if (IsActive) {
                // Moves on to the next slot while a decoration exists and slots remain below
                // MAX_DECO. Otherwise the level ends at the summary.
                if (slimer.CurDeco != null && slimer.currentDecoIndex < Slimer.MAX_DECO - 1) {
                    slimer.currentDecoIndex++;
                    ShowDecoSelection();
                } else ShowSummary();
            }
        }
    }

    /// <summary>
    /// Rotates all child hues so the first material gets the slime's hue and the others keep their
    /// offsets from it. Saturation and value shift by (slime × 2 − 1). With slime H 0.6 and S 0.75,
    /// child hues 0.1 and 0.3 become 0.6 and 0.8, and saturation rises by 0.5.
    /// </summary>
    private void ApplyAutoColor() {
        float[] newOne = GameUtils.GetColorHSV(slimer.textureOverrideColor);
        Debug.Log(">>>>>>> new H: " + newOne[0] + ", S: " + newOne[1] + ", V: " + newOne[2]);
        float childHColor = 0;
        for (int i = 0; i < slimer.CurDeco.childMaterials.Length; i++) {
            Material child = slimer.CurDeco.childMaterials[i];
            var childOne = GameUtils.GetColorHSV(child.color);
            if (i == 0) {
                childHColor = childOne[0];
            }
            Debug.Log(">>>>>>> child H before: " + childOne[0] + ", S: " + childOne[1] + ", V: " + childOne[2]);
            childOne[0] = (childOne[0] - childHColor + newOne[0]) % 1;
            childOne[1] = Mathf.Clamp01(childOne[1] + newOne[1] * 2 - 1);
            childOne[2] = Mathf.Clamp01(childOne[2] + newOne[2] * 2 - 1);
            Debug.Log(">>>>>>> child H after : " + childOne[0] + ", S: " + childOne[1] + ", V: " + childOne[2]);
            Color finalColor = Color.HSVToRGB(childOne[0], childOne[1], childOne[2]);
            finalColor.a = child.color.a; // preserve alpha
            child.color = finalColor;
        }
    }

    /// <summary>
    /// Scores the level, sends analytics, shows the full slime with all children and opens the
    /// summary. Only a correct result advances the level and saves the slime.
    /// </summary>
    protected void ShowSummary() {
        CheckResults();
        // For example "right-wrong-na-na-na-na": one result per step, in the fixed order.
        string breakdown =
            results.protoAnswer + "-" +
            results.protoColorAnswer + "-" +
            results.decoAnswer + "-" +
            results.decoColorAnswer + "-" +
            results.decoAnswer2 + "-" +
            results.decoColorAnswer2;
        string eventName = "QuestLevelDone";
        Dictionary<string, object> dict = new Dictionary<string, object>();
        dict.Add("levelIndex", currentLevelIndex.ToString());
        dict.Add("levelName", currentLevelData.levelName);
        dict.Add("result", results.levelName);
        dict.Add("breakdown", breakdown);
        dict.Add("time", levelTimer);
        dict.Add("previewPlayed", previewPlayed);
        dict.Add("StirDurationFactor", StirDurationFactor);
        dict.Add("energy", Economics.Instance.Energy);
        Slimer.AnalyticsEvent(eventName, dict);

        slimer.SetViewMode(Slimer.SlimeViewMode.FullScreen);
        slimer.CreateAllChildObjects();
        slimer.Bowl.SetActive(false);
        SetState(State.Summary);
        GameUtils.FindDeepChild(MainPanel, "QuestSummaryPanel").GetComponent<QuestSummaryPanel>().ShowResults(results, levelSlimeIcon, currentLevelIndex + 1, currentLevelData.levelName,
            currentLevelData.canisterID, userAnswers.canisterID);

        if (results.levelName == RIGHT) {
            PromoteLevelAndUnlockRewards();
            SaveQuestSlime();
        }
    }

    /// <summary>
    /// Saves the finished slime to the gallery under the level's uuid. An existing deletable entry
    /// is deleted and replaced. An existing entry that cannot be deleted is kept and nothing new is
    /// saved. Level 3 gets the label prefix "00003_".
    /// </summary>
    protected void SaveQuestSlime() {
        slimer.recipeData = recipeData; // will be copied during Reproduce
        slimer.slimeUUID = currentLevelData.uuid;
        slimer.displayLabel = currentLevelData.levelName;
        Debug.Log("displayLabel");
        bool exists = slimeGallery.SlimeUuidExists(slimer.slimeUUID);
        if (exists) {
            SlimeUIElement ui = slimeGallery.GetSlimeUIFromUuid(slimer.slimeUUID);
            if (ui.IsDeleteable) { // We are replacing recipe
                slimer.DeleteSlime(ui);
                exists = false;
            }
        }
        if (!exists) {
            // Save the answer in gallery so the user can adventure on his own
            string baseLabel = currentLevelIndex.ToString("D5") + "_";
            slimer.InitSlimeAndSave(false, true, true, baseLabel);
        }
    }

    /// <summary>
    /// Unlocks a reward only in economics modes before Test4, and only when QuestUnlock returns
    /// true. That sets rewardAfterSummary. The credit award and the index step happen in every
    /// mode. The index wraps to 0 past the end and is saved.
    /// </summary>
    protected void PromoteLevelAndUnlockRewards () {
        if (Economics.EconomicsMode < Economics.Mode.Test4) {
            CreateElement reward = null;
            rewardAfterSummary = false;
            switch (currentLevelData.rewardType) {
            case ChallengeData.RewardType.Proto:
                reward = CreateData.Instance.allProtos[currentLevelData.protoAnswer];
                break;
            case ChallengeData.RewardType.Deco:
                reward = CreateData.Instance.allDecos[currentLevelData.decoAnswer];
                break;
            }
            if (reward != null && reward.QuestUnlock()) {
                GameUtils.FindDeepChild(MainPanel, "RewardButtonIcon").GetComponent<CreateElementButton>().SetElementData(reward, null);
                rewardAfterSummary = true;
            }
        }
        Economics.Instance.QuestCreditAward();

        // Next
        currentLevelIndex++;
        if (currentLevelIndex >= QuestData.Instance.levels.Count) {
            // Completed!
            currentLevelIndex = 0;
        }
        PlayerPrefs.SetInt(CURRENT_LEVEL_KEY, currentLevelIndex);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Compares the level's answers with the player's for every step. A step without options is
    /// NOT_APPLICABLE. A decoration color is judged only when neither the level's nor the player's
    /// decoration is "None". The level is RIGHT only if no applicable step is WRONG.
    /// </summary>
    protected void CheckResults() {
        bool correct = true;
        results = new ChallengeData();

        // Proto
        if (currentLevelData.HasProtoOptions) {
            if (currentLevelData.protoAnswer == userAnswers.protoAnswer) {
                results.protoAnswer = RIGHT;
            } else {
                results.protoAnswer = WRONG;
                correct = false;
            }
        } else {
            results.protoAnswer = NOT_APPLICABLE;
        }

        // Color
        if (currentLevelData.HasProtoColorOptions) {
            if (currentLevelData.protoColorAnswer == userAnswers.protoColorAnswer) {
                results.protoColorAnswer = RIGHT;
            } else {
                results.protoColorAnswer = WRONG;
                correct = false;
            }
        } else {
            results.protoColorAnswer = NOT_APPLICABLE;
        }

        // Decoration
        if (currentLevelData.HasDecoOptions) {
            if (currentLevelData.decoAnswer == userAnswers.decoAnswer) {
                results.decoAnswer = RIGHT;
            } else {
                results.decoAnswer = WRONG;
                correct = false;
            }
        } else {
            results.decoAnswer = NOT_APPLICABLE;
        }

        // Decoration Color
        if (currentLevelData.HasDecoColorOptions && userAnswers.decoAnswer != "None" && currentLevelData.decoAnswer != "None") {
            if (currentLevelData.decoColorAnswer == userAnswers.decoColorAnswer) {
                results.decoColorAnswer = RIGHT;
            } else {
                results.decoColorAnswer = WRONG;
                correct = false;
            }
        } else {
            results.decoColorAnswer = NOT_APPLICABLE;
        }

        // Decoration 2
        if (currentLevelData.HasDecoOptions2) {
            if (currentLevelData.decoAnswer2 == userAnswers.decoAnswer2) {
                results.decoAnswer2 = RIGHT;
            } else {
                results.decoAnswer2 = WRONG;
                correct = false;
            }
        } else {
            results.decoAnswer2 = NOT_APPLICABLE;
        }

        // Decoration Color 2
        if (currentLevelData.HasDecoColorOptions2 && userAnswers.decoAnswer2 != "None" && currentLevelData.decoAnswer2 != "None") {
            if (currentLevelData.decoColorAnswer2 == userAnswers.decoColorAnswer2) {
                results.decoColorAnswer2 = RIGHT;
            } else {
                results.decoColorAnswer2 = WRONG;
                correct = false;
            }
        } else {
            results.decoColorAnswer2 = NOT_APPLICABLE;
        }

        results.canisterID = currentLevelData.canisterID;
        results.levelName = correct ? RIGHT : WRONG;
    }

    /// <summary>
    /// Reports a cancel with the answers so far, locks the panel and hides the slime graphics. It
    /// waits three frames when in the Fun app state, then goes Inactive and restores Slimer's
    /// previous state.
    /// </summary>
    IEnumerator QuestFinalizeCR (bool shouldRevertState) {
        string eventName = "QuestCancel";
        Dictionary<string, object> dict = new Dictionary<string, object>();
        dict.Add("levelIndex", currentLevelIndex.ToString());
        dict.Add("levelName", currentLevelData.levelName);
        dict.Add("state", state.ToString());
        dict.Add("proto", userAnswers.protoAnswer);
        dict.Add("protoColor", userAnswers.protoColorAnswer);
        dict.Add("deco", userAnswers.decoAnswer);
        dict.Add("decoColor", userAnswers.decoColorAnswer);
        dict.Add("deco2", userAnswers.decoAnswer2);
        dict.Add("decoColor2", userAnswers.decoColorAnswer2);
        dict.Add("time", levelTimer);
        dict.Add("previewPlayed", previewPlayed);
        Slimer.AnalyticsEvent(eventName, dict);

        transform.position = Vector3.zero; // Reset the potential keyboard movement.
        MainPanel.GetComponent<CanvasGroup>().interactable = false;

        // Spawn slime and unregister from Slimer
        if (slimer.GetAppState() == AppState.Fun) {
            slimer.DisableSlimeGraphics();
            yield return null;
            yield return null;
            yield return null;
        }

        SetState(State.Inactive);
        slimer.Bowl.SetActive(false);
        slimer.SetViewMode(Slimer.SlimeViewMode.FullScreen);
        slimer.RevertToPreviousState();
    }

    //=== Updates

    public void Update () {
        timer += Time.deltaTime;
        levelTimer += Time.deltaTime;
        switch (state) {
            case State.Preview:
            case State.Complete:
                UpdateSplashAnim();
                if (slimer.IsFingerActive) {
                    previewPlayed = true;
                }
                break;
            case State.ProtoSelect:
            case State.ColorSelect:
            case State.ChildrenSelect:
                if (GameUtils.isEditorLeftControl) {
                    userAnswers = currentLevelData;
                    PreviewAnswer();
                    ShowSummary();
                }
                break;    
            case State.NoEnergy:
                UpdateNoEnergy();
                break;
        }
        UpdateMusicPanel();
    }

    /// <summary>
    /// Closes the panel once energy has regenerated. Until then it shows the countdown.
    /// </summary>
    void UpdateNoEnergy () {
        if (Economics.Instance.IsEnergyForQuestAvailable()) {
            NoEnergyPanelClose();
            return;
        }
        GameUtils.DeepChild<Text>(QuestNoEnergyPanel, "EnergyTimer").text = Economics.Instance.GetEnergyTimerValue();
    }

    /// <summary>
    /// After 3 s of timer, alpha fades linearly. At timer 3.3, t = 0.3 gives alpha 0.5. After 3.6
    /// the splash is removed, the play button appears and timer resets.
    /// </summary>
    protected void UpdateSplashAnim () {
        if (inSplash) {
            if (GameUtils.isEditorLeftShift) {
                timer = SPLASH_SHOW_TIME * 2f;
            }
            if (timer >= SPLASH_SHOW_TIME) {
                float t = timer - SPLASH_SHOW_TIME;
                QuestSplash.alpha = Mathf.Lerp(1f, 0f, t / SPLASH_FADE_OUT_TIME);
                if (t > SPLASH_FADE_OUT_TIME) {
                    PlayButtonPanel.SetTrigger("Appear");
                    QuestSplash.gameObject.SetActive(false);
                    inSplash = false;
                    timer = 0;
                }
            }
        }
    }

    /// <summary>
    /// Jumps only to the start of the fade, so the 0.6 s fade-out still plays.
    /// </summary>
    public void SkipSplash () {
        if (inSplash && timer < SPLASH_SHOW_TIME) {
            timer = SPLASH_SHOW_TIME;
        }
    }

    /// <summary>
    /// The single switch for the UI. It resets timer only on a real change, stores the state,
    /// activates the panel set for that state, sets the info bar and tip buttons, and updates the
    /// music. Most flow steps rely on this to hide the previous step's panel.
    /// </summary>
    protected void SetState (State state) {
        // Reset elapsed time if state changes
        if (state != this.state) {
            timer = 0;
        }
        FingerPanel.Instance.Hide();

        // Buttons
        this.state = state;
        // The whole quest UI is hidden when inactive; the stray sub-panels are also switched off
        // so they start closed next time.
        MainPanel.SetActive(state != State.Inactive);
        if (state == State.Inactive) {
            // Deactivate the children panel by default because it tends to remain active
            GameUtils.FindDeepChild(MainPanel, "QuestChildrenColorPanel").SetActive(false);
            GameUtils.FindDeepChild(MainPanel, "QuestCancelPanel").SetActive(false);
            GameUtils.FindDeepChild(MainPanel, "StirSlimePanel").SetActive(false);
        }
        GameUtils.FindDeepChild(MainPanel, "ChallengePreviewPanel").SetActive(state == State.Preview || state == State.NoEnergy);
        GameUtils.FindDeepChild(MainPanel, "QuestProtoPanel").SetActive(state == State.ProtoSelect);
        GameUtils.FindDeepChild(MainPanel, "QuestColorPanel").SetActive(state == State.ColorSelect);
        GameUtils.FindDeepChild(MainPanel, "QuestChildrenPanel").SetActive(state == State.ChildrenSelect);
        // Any change away from the decoration step closes the decoration color panel that
        // OnQuestChildren opened.
        if (state != State.ChildrenSelect) {
            GameUtils.FindDeepChild(MainPanel, "QuestChildrenColorPanel").SetActive(false);
        }
        GameUtils.FindDeepChild(MainPanel, "QuestSummaryPanel").SetActive(state == State.Summary);
        GameUtils.FindDeepChild(MainPanel, "QuestCompletePanel").gameObject.SetActive(state == State.Complete);
        GameUtils.FindDeepChild(MainPanel, "QuestRewardPanel").SetActive(state == State.Reward);

        switch (state) {
            case State.Summary:
                Economics.Instance.InfoPanelShow(true, true, false, true);
                break;
            case State.Preview:
                Economics.Instance.InfoPanelShow(true, true, false, false);
                break;
            case State.Inactive:
                break;
            default:
                Economics.Instance.InfoPanelShow(false, true, false, true);
                break;
        }

        // Buttons to show tips
        switch (state) {
            case State.ProtoSelect:
            case State.ColorSelect:
            case State.ChildrenSelect:
                QuestTipButtonPanel.SetActive(true);
                break;
            // The tip button stays visible during the automatic base stir but not during a player
            // stir.
            case State.ProtoStir:
                QuestTipButtonPanel.SetActive(fastStir);
                break;  
            default:
                GameUtils.FindDeepChild(MainPanel, "QuestTipPanel").SetActive(false);
                QuestTipButtonPanel.SetActive(false);
                QuestOnboardPanel.SetActive(false);
                QuestOnboardPanelOverlay.SetActive(false);
                GameUtils.FindDeepChild(QuestTipButtonPanel, "ArrowAnchor").SetActive(false);
                break;
        }

        // Passes false, so entering Complete starts the music after the 4.2 s delay.
        SetMusic(false);
        UpdateMusicPanel();
    }

    /// <summary>
    /// An empty track name is sent to FadeTo when music is off or the state plays none. The panel
    /// accepts input only in states that allow music selection.
    /// </summary>
    protected void SetMusic(bool skipDelay) { 
        if (MusicManager.Instance == null) {
            return;
        }
        bool musicPanelSelectable = true;
        bool musicOn = PlayerPrefs.GetInt(QUEST_MUSIC_KEY, 1) == 1;
        float delay = 0f;
        string newPlaying = string.Empty;
        switch (state) {
            case State.Inactive:
            case State.Summary:
            case State.Reward:
                musicPanelSelectable = false;
                break;
            case State.Preview:
            case State.NoEnergy:
                if (musicOn) {
                    newPlaying = "quest-game";
                }
                musicPanelSelectable = false;
                break;
            case State.Complete:
                if (musicOn) {
                    delay = skipDelay ? 0 : 4.2f;
                    newPlaying = "quest-game";
                }
                break;
            default:
                if (musicOn) {
                    newPlaying = "quest-game";
                }
                break;
        }

        MusicManager.Instance.FadeTo(newPlaying, delay, 0.5f);
        QuestMusicPanel.interactable = musicPanelSelectable;
        QuestMusicPanel.blocksRaycasts = musicPanelSelectable;
    }

    /// <summary>
    /// Shows exactly one of the two buttons, matching the saved flag.
    /// </summary>
    protected void SetMusicSwitch() {
        int b = PlayerPrefs.GetInt(QUEST_MUSIC_KEY, 1);
        MusicOffButton.SetActive(b != 1);
        MusicOnButton.SetActive(b == 1);
    }

    /// <summary>
    /// Saves the choice and applies it at once, without the Complete delay.
    /// </summary>
    public void ToggleMusic(bool musicOn) {
        PlayerPrefs.SetInt(QUEST_MUSIC_KEY, musicOn ? 1 : 0);
        SetMusicSwitch();
        SetMusic(true);
    }

    /// <summary>
    /// Called every frame from Update. It hides the panel at once in no-music states and otherwise
    /// fades it in by 0.1 a frame, about 10 frames.
    /// </summary>
    public void UpdateMusicPanel() {
        switch (state) {
            case State.Summary:
            case State.Preview:
            case State.Inactive:
            case State.Reward:
            case State.NoEnergy:
                QuestMusicPanel.alpha = 0;
                break;
            default:
                if (QuestMusicPanel.alpha < 0.99f) {
                    QuestMusicPanel.alpha += 0.1f;
                }
                break;
        }
    }

    /// <summary>
    /// Shows only the title child whose name matches. The default empty name hides all titles when
    /// the panel closes.
    /// </summary>
    private void InitStirPanel(bool isActive, string titleObjName = "") {
        var stirPanel = GameUtils.FindDeepChild(MainPanel, "StirSlimePanel");
        stirPanel.SetActive(isActive);

        var titlesFromPanel = GameUtils.FindDeepChild(stirPanel.transform, "Titles");
        foreach (Transform title in titlesFromPanel) {
            title.gameObject.SetActive(title.name == titleObjName);
        }
    }

    /// <summary>
    /// Clones the template once per element under the same parent and passes the template name
    /// without "Base", for example QuestProtoButton. It then destroys the template, so a later call
    /// with the same name finds nothing and returns.
    /// </summary>
    private void PopulateButtons<T>(string gameObjectName, List<T> elements) where T : CreateElement {
        GameObject buttonBase = GameUtils.FindDeepChild(MainPanel, gameObjectName);
        if (buttonBase == null) return;

        foreach (T element in elements) {
            CreateElement ce = element as CreateElement;
            CreateElementButton button = GameObject.Instantiate(buttonBase, buttonBase.transform.parent).GetComponent<CreateElementButton>();
            button.SetElementData(ce, gameObjectName.Replace("Base", string.Empty));
            button.ShowTutorialBG = false;
        }
        GameObject.Destroy(buttonBase);
    }

    /// <summary>
    /// Nests a stretched copy inside each child of PreviewDecos, without Shadow and Outline. The
    /// copy keeps the original name, so name lookups such as FindDeepChildren then return both the
    /// original and its copy.
    /// </summary>
    protected void DuplicateDecoPreviews() {
        foreach (var child in GameUtils.FindDeepChild(MainPanel, "PreviewDecos").transform) {
            var elem = (child as Transform).gameObject;
            var copy = Instantiate(elem);
            copy.name = elem.name;
            var rt = copy.GetComponent<RectTransform>();
            rt.SetParent(child as Transform, false);
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
            rt.anchorMax = Vector2.one;
            rt.anchorMin = Vector2.zero;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Destroy(copy.GetComponent<Shadow>());
            Destroy(copy.GetComponent<Outline>());
        }
    }
}
