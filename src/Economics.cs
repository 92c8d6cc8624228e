using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Credits and quest energy, kept in PlayerPrefs, with the mode, prices and awards taken from
/// remote config. Energy comes back one unit every EnergyRegenMinutes of real time while it is
/// below EnergyMax.
/// </summary>
public class Economics : MonoBehaviour {
    /// <summary>
    /// Callers compare modes by order. Free: no currency; quest-locked elements are hidden until
    /// two creations are done. Gacha: elements come from the album's gacha packs. Active: elements
    /// are bought with credits. Test4: quests unlock no elements.
    /// </summary>
    public enum Mode {
        Free,
        Gacha,
        Active,
        Test4
    }

    public const string CREDITS_KEY = "Credits";
    public const string ENERGY_KEY = "Energy";
    /// <summary>
    /// When the unit of energy now being regained started: the last regained unit, or the last
    /// time energy was full.
    /// </summary>
    public const string ENERGY_TIME_KEY = "EnergyTime";

    protected static Economics instance;
    public static Economics Instance {
        get { return instance; }
    }

    public static Mode EconomicsMode {
        get {
            Mode mode;
            return Enum.TryParse(FirebaseHelper.GetString("EconomicsMode", "Gacha"), true, out mode) ? mode : Mode.Gacha;
        }
    }

    /// <summary>
    /// The bar over the screens, with the children Credits and Energy (each with a
    /// CreditTextView) and GetCoins.
    /// </summary>
    public GameObject infoPanel;
    private GameObject creditsObj, energyObj, getCoinsObj;
    private CreditTextView creditsView, energyView;

    public void Awake() {
        instance = this;
        // The tunables below are read from remote config, so a fresh fetch is asked for at start.
        FirebaseHelper.Fetch();
        if(infoPanel != null) {
            creditsObj = GameUtils.FindDeepChild(infoPanel, "Credits");
            energyObj = GameUtils.FindDeepChild(infoPanel, "Energy");
            getCoinsObj = GameUtils.FindDeepChild(infoPanel, "GetCoins");
            if(creditsObj != null) creditsView = creditsObj.GetComponentInChildren<CreditTextView>(true);
            if(energyObj != null) energyView = energyObj.GetComponentInChildren<CreditTextView>(true);
        }
    }

    public void Update() {
        // Shows energy regained over time.
        if(energyView != null && energyView.isActiveAndEnabled) energyView.Set(Energy);
    }

    public static string FormatCredit(int credits) {
        return string.Format("{0:n0}", credits);
    }

    //=== Credits

    public int Credits {
        get { return PlayerPrefs.GetInt(CREDITS_KEY, 0); }
    }

    public bool IsCurrencyActive {
        get { return EconomicsMode >= Mode.Gacha; }
    }

    public bool StoreIsActive {
        get { return IsCurrencyActive && FirebaseHelper.GetBool("StoreIsActive", true); }
    }

    public int GachaPrice {
        get { return FirebaseHelper.GetInt("GachaPrice", 100); }
    }

    public int CreditsCreate {
        get { return FirebaseHelper.GetInt("CreditsCreate", 10); }
    }

    /// <summary>
    /// A negative amount spends; the balance never goes below zero. Without updateView the shown
    /// count stays until a later update (awards are shown after their coins have flown), and a
    /// zero amount only updates the view.
    /// </summary>
    public void AddCredits(int amount, string source, bool updateView) {
        int credits = Mathf.Max(0, Credits + amount);
        if(amount != 0) {
            PlayerPrefs.SetInt(CREDITS_KEY, credits);
            PlayerPrefs.Save();
            Slimer.AnalyticsEvent("Credits", new Dictionary<string, object> {
                { "source", source }, { "amount", amount }, { "credits", credits }
            });
        }
        if(updateView && creditsView != null) creditsView.Set(credits);
    }

    public void CreateCreditAward() {
        AddCredits(CreditsCreate, "create", false);
    }

    public void QuestCreditAward() {
        AddCredits(FirebaseHelper.GetInt("CreditsQuest", 20), "quest", false);
    }

    /// <summary>
    /// Shows the info panel with the chosen parts; the counts roll up to their values when
    /// animate is set, else they are shown at once.
    /// </summary>
    public void InfoPanelShow(bool showCredits, bool showEnergy, bool showGetCoins, bool animate) {
        if(infoPanel == null) return;
        infoPanel.SetActive(showCredits || showEnergy || showGetCoins);
        if(creditsObj != null) creditsObj.SetActive(showCredits);
        if(energyObj != null) energyObj.SetActive(showEnergy);
        if(getCoinsObj != null) getCoinsObj.SetActive(showGetCoins);
        if(creditsView != null) creditsView.Set(Credits, !animate);
        if(energyView != null) energyView.Set(Energy, !animate);
    }

    //=== Energy

    private int EnergyMax {
        get { return FirebaseHelper.GetInt("EnergyMax", 5); }
    }

    private float EnergyRegenMinutes {
        get { return Mathf.Max(0.01f, FirebaseHelper.GetFloat("EnergyRegenMinutes", 20f)); }
    }

    public int Energy {
        get {
            Regenerate();
            return PlayerPrefs.GetInt(ENERGY_KEY, EnergyMax);
        }
    }

    private void Regenerate() {
        int energy = PlayerPrefs.GetInt(ENERGY_KEY, EnergyMax), max = EnergyMax;
        DateTime now = DateTime.UtcNow;
        if(energy >= max || !PlayerPrefs.HasKey(ENERGY_TIME_KEY)) {
            GameUtils.SetPrefsDate(ENERGY_TIME_KEY, now);
            return;
        }
        DateTime since = GameUtils.GetPrefsDate(ENERGY_TIME_KEY, now);
        int units = (int)((now - since).TotalMinutes / EnergyRegenMinutes);
        if(units > 0) {
            PlayerPrefs.SetInt(ENERGY_KEY, Mathf.Min(max, energy + units));
            GameUtils.SetPrefsDate(ENERGY_TIME_KEY, since.AddMinutes(units * EnergyRegenMinutes));
            PlayerPrefs.Save();
        }
    }

    private void SetEnergy(int energy) {
        PlayerPrefs.SetInt(ENERGY_KEY, Mathf.Max(0, energy));
        PlayerPrefs.Save();
        if(energyView != null) energyView.Set(Energy);
    }

    public int GetQuestEnergyCost() {
        return FirebaseHelper.GetInt("QuestEnergyCost", 1);
    }

    public bool IsEnergyForQuestAvailable() {
        return Energy >= GetQuestEnergyCost();
    }

    /// <summary>
    /// Pays a quest's energy; false, and nothing paid, when there is not enough.
    /// </summary>
    public bool EnergyBuyQuest() {
        if(!IsEnergyForQuestAvailable()) return false;
        SetEnergy(Energy - GetQuestEnergyCost());
        return true;
    }

    /// <summary>
    /// The reward for a watched ad; it may go over the maximum.
    /// </summary>
    public void EnergyAward() {
        SetEnergy(Energy + FirebaseHelper.GetInt("EnergyAward", GetQuestEnergyCost()));
    }

    private TimeSpan TimeToEnergy(int target) {
        int energy = Energy;
        if(energy >= target) return TimeSpan.Zero;
        DateTime at = GameUtils.GetPrefsDate(ENERGY_TIME_KEY, DateTime.UtcNow).AddMinutes((target - energy) * EnergyRegenMinutes);
        return at > DateTime.UtcNow ? at - DateTime.UtcNow : TimeSpan.Zero;
    }

    public TimeSpan TimeToFullEnergy() {
        return TimeToEnergy(EnergyMax);
    }

    /// <summary>
    /// The wait until a quest can be paid, as minutes:seconds.
    /// </summary>
    public string GetEnergyTimerValue() {
        TimeSpan t = TimeToEnergy(GetQuestEnergyCost());
        return string.Format("{0:D2}:{1:D2}", (int)t.TotalMinutes, t.Seconds);
    }
}
