/*
 * Schedules Android local notifications when the app pauses or quits, and reacts to a tapped
 * notification when it starts or resumes. On pause, Schedule rebuilds the list of ids, skipping
 * any id already taken, and the list is stored in PlayerPrefs. On start or resume the list is
 * reloaded, the tapped notification's parameters are read, and everything still pending is
 * cancelled. A tap is only cached by HandleClickedNotification; Update acts on it once Slimer is
 * ready. The id list, the tap cache and the set of handled unique ids are the state these steps
 * share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeadMosquito.AndroidGoodies;
using UnityEngine;

public class NotifHelper : MonoBehaviour
{
    // -- DEBUG --
    public static readonly bool DEBUG_NOTIFICATION = false;

    // -- IDs --
    public const int DEBUG_NOTIFICATION_START   = 200000;
    /// <summary>
    /// Each category has its own base, and its ids are that base plus a small offset, so categories
    /// cannot collide as long as offsets stay below 100000.
    /// </summary>
    public const int DIY_NOTIFICATION_START     = 300000;
    public const int ENERGY_NOTIFICATION_START  = 400000;
    public const int GACHA_NOTIFICATION_START   = 500000;

    // -- Tweaks --
    protected static string CHANNEL_ID = "SCCP";
    /// <summary>
    /// PlayerPrefs key for the comma-joined ids written on pause and read back on start or resume.
    /// </summary>
    protected static string NOTIFICATIONS_IDS_KEY = "NotificationIDs";

	protected static NotifHelper instance;
    /// <summary>
    /// Static, so the channel is created once per process even if another instance wakes.
    /// </summary>
    protected static NotificationChannel channel;

    /// <summary>
    /// Ids scheduled in the current pause. Schedule uses it to drop duplicates, and a tap checks it
    /// to see whether the id is known.
    /// </summary>
    protected List<int> notificationIds = new List<int>();
    /// <summary>
    /// Unique ids of taps already handled. It lives in memory only, so the same tap is not handled
    /// twice across resumes within one run.
    /// </summary>
    protected List<string> uniqueOpenedAndroid = new List<string>();

    // -- LOC --

    protected bool LONGLOCK_ELEMENT_NAME = true;
    /// <summary>
    /// These defaults are overridden by remote settings when they arrive.
    /// </summary>
    protected bool LONGLOCK_LARGE_ICON = true;
    protected bool ENERGY_NOTIFICATION = true;

    /// <summary>
    /// The index into this list comes from the remote value gachaNotificationPic and is clamped to
    /// the list bounds.
    /// </summary>
    public List<Texture2D> gachaNotificationPic = new List<Texture2D>();
	[Header("Don't change the order of gachaNotificationPic items.")]
	public Texture2D energyNotificationPic;

    /// <summary>
    /// A tap is cached here until Update can act on it. A non-empty cachedID means a tap is
    /// pending.
    /// </summary>
    protected string cachedID = string.Empty;
    protected string cachedType = string.Empty;
    protected string cachedParam = string.Empty;

    // -- Logic --

    public static NotifHelper Instance { get { return instance; } }
    /// <summary>
    /// True only for the tap types that ContinueHandlingClicks dispatches.
    /// </summary>
    public bool IsPendingAction
    {
        get { return cachedType == "energy" || cachedType == "gacha"; }
    }

    public void Awake()
    {
        instance = this;
        InitNotificationChannel();
        RemoteSettings.Updated += RemoteSettingsUpdated;
    }

    /// <summary>
    /// Each flag keeps its current value if the remote setting is missing. Changes only affect
    /// notifications scheduled at the next pause.
    /// </summary>
    public void RemoteSettingsUpdated()
    {
        LONGLOCK_ELEMENT_NAME   = RemoteSettings.GetBool("LONGLOCK_ELEMENT_NAME", LONGLOCK_ELEMENT_NAME);
        LONGLOCK_LARGE_ICON     = RemoteSettings.GetBool("LONGLOCK_LARGE_ICON", LONGLOCK_LARGE_ICON);
        ENERGY_NOTIFICATION     = RemoteSettings.GetBool("ENERGY_NOTIFICATION", ENERGY_NOTIFICATION);

        Slimer.AnalyticsEvent("NotifSettings",
            new Dictionary<string, object>{
                {"LONGLOCK_ELEMENT_NAME", LONGLOCK_ELEMENT_NAME.ToString()},
                {"LONGLOCK_LARGE_ICON", LONGLOCK_LARGE_ICON.ToString()},
            });
    }

    public void Start()
    {
        if (DEBUG_NOTIFICATION)
        {
            DebugPanel.ShowDevAlert("DEBUG_NOTIFICATIONS");
        }

        // The tap is handled before the cancel, because CancelNotifications clears the ids that
        // HandleClickedNotification checks against. The ids saved by the last session come first.
        LoadNotificationsIDs();
        HandleNotifications();
        CancelNotifications();
    }

    /// <summary>
    /// Quitting runs the same path as a pause, so the ids are saved for the next start.
    /// </summary>
    void OnApplicationQuit()
    {
        OnApplicationPause(true);
    }

    void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            // Starts from an empty list so that every notification below is scheduled again rather
            // than skipped as a duplicate.
            notificationIds.Clear();

            if (DEBUG_NOTIFICATION)
            {
                Schedule(DEBUG_NOTIFICATION_START, DateTime.Now.AddSeconds(5), "Debug", "Test 1 2 3", "debug", "1");
                Schedule(DEBUG_NOTIFICATION_START + 3, DateTime.Now.AddSeconds(10), "Debug 2", "Test 1 2 3 4", "debug", "2");
            }

            SetCreateNotifications();
            SetEnergyNotification();
            SetGachaNotifications();

            bool enabled = false;
            enabled = DeadMosquito.AndroidGoodies.AGNotificationManager.AreNotificationsEnabled;
            var parameters = Slimer.Instance.appTimerData;
            parameters.Add("IsPlayingAd", AdManager.Instance.IsPlayingAd);
            Slimer.AnalyticsEvent("PauseTimers", parameters);

            parameters.Clear();
            parameters["Notifications"] = notificationIds.Count;
            parameters["appState"] = Slimer.Instance.GetAppState().ToString();
            parameters["questLevel"] = QuestManager.Instance.CurrentLevelIndex;
            parameters["credits"] = Economics.Instance.Credits;
            parameters["energy"] = Economics.Instance.Energy;
            parameters["notificationsEnabled"] = enabled;
            parameters.Add("IsPlayingAd", AdManager.Instance.IsPlayingAd);
            Slimer.AnalyticsEvent("Pause", parameters);
            // Saved last, after all Schedule calls have filled the list.
            SaveNotificationsIDs();
        }
        else
        {
            // Same order as Start: load the ids, handle the tap against them, then cancel.
            LoadNotificationsIDs();
            HandleNotifications();
            CancelNotifications();
        }
    }

    protected void HandleNotifications()
    {
        if (DeadMosquito.AndroidGoodies.AGNotificationManager.IsAppOpenedViaNotification)
        {
            string uniqueID = DeadMosquito.AndroidGoodies.AGNotificationManager.GetNotificationParameter("uniqueID");
            // A tap without a uniqueID is always handled. A tap with one is handled only the first
            // time it is seen.
            if (string.IsNullOrEmpty(uniqueID) || !uniqueOpenedAndroid.Contains(uniqueID))
            {
                string id = DeadMosquito.AndroidGoodies.AGNotificationManager.GetNotificationParameter("id");
                string type = DeadMosquito.AndroidGoodies.AGNotificationManager.GetNotificationParameter("type");
                string param = DeadMosquito.AndroidGoodies.AGNotificationManager.GetNotificationParameter("param");

                HandleClickedNotification(id, type, param);
                uniqueOpenedAndroid.Add(uniqueID);
            }
        }
    }

    public void Update()
    {
        // Waits until Slimer is ready, because the handlers in ContinueHandlingClicks use other
        // managers.
        if (!string.IsNullOrEmpty(cachedID) && Slimer.Ready)
        {
            ContinueHandlingClicks();
        }
    }

    /// <summary>
    /// Does nothing if the id was already scheduled in this pause, so the first call with a given
    /// id wins. In the editor only the id is recorded.
    /// </summary>
    public void Schedule(int id, DateTime when, string title, string message, string type = "", string param = "", Texture2D largeIcon = null)
    {
        if (notificationIds.Contains(id))
        {
            return;
        }

        var data = new Dictionary<string, string>();
        data["id"] = id.ToString();
        data["param"] = param;
        data["type"] = type;
        data["source"] = "local";
        // A new GUID per notification lets HandleNotifications tell separate taps apart even when
        // they share an id.
        data["uniqueID"] = GameUtils.Base64UriSafeEncode(Guid.NewGuid().ToByteArray());

        if (!Application.isEditor)
        {
            var builder = new Notification.Builder(CHANNEL_ID, data)
            .SetWhen(Timestamp(when))
            .SetContentTitle(title)
            .SetContentText(message)
            .SetSmallIcon("slime_notification_icon");

            if (largeIcon != null) builder.SetLargeIcon(largeIcon);

            AGNotificationManager.Notify(id, builder.Build(), when);
        }

        notificationIds.Add(id);
    }

    /// <summary>
    /// Only caches the tap. An unknown or unparsable id is logged but still handled.
    /// </summary>
    public void HandleClickedNotification(string id, string type, string param)
    {
        // It's possible that HandleClickedNotification is being called but LoadNotificationsIDs hasn't run yet.
        if (notificationIds.Count == 0) LoadNotificationsIDs();

        int idInt = -1;
        if (!int.TryParse(id, out idInt) || !notificationIds.Contains(idInt))
        {
            Debug.LogError("Received Notification with unknown id: " + idInt);
        }

        cachedID = id;
        cachedType = type;
        cachedParam = param;
    }

    protected void ContinueHandlingClicks()
    {
        Debug.Log("(<: User CLICKED Notification:" + cachedID);

        Slimer.AnalyticsEvent("LocalNotifClick",
            new Dictionary<string, object>{
                {"id", cachedID},
                {"type", cachedType},
                {"param", cachedParam},
            });

        // Types with no case here, such as "longlock" or "debug", are only reported to analytics
        // before the cache is cleared.
        switch (cachedType)
        {
            case "energy":
                QuestManager.Instance.OnPlayFromNotification();
                break;
            case "gacha":
                GachaManager.Instance.FromNotification();
                break;
        }

        cachedID = string.Empty;
        cachedType = string.Empty;
        cachedParam = string.Empty;
    }

    protected void InitNotificationChannel()
    {
        if (channel == null)
        {
            channel = new NotificationChannel(CHANNEL_ID, "Slime Notification", AGNotificationManager.Importance.Default);
            AGNotificationManager.CreateNotificationChannel(channel);
        }
    }

    /// <summary>
    /// Cancels each saved id, then everything still pending. Errors are logged and the list is
    /// still cleared.
    /// </summary>
    protected void CancelNotifications()
    {
        try
        {
            if (!Application.isEditor)
            {
                foreach (int id in notificationIds)
                {
                    AGNotificationManager.CancelScheduledNotification(id);
                }
            }
            AGNotificationManager.CancelAll();
        }
        catch (Exception e)
        {
            Debug.LogError("CancelNotifications error: " + e.Message);
        }

        // Final clear.
        notificationIds.Clear();
    }

    protected void SaveNotificationsIDs()
    {
        PlayerPrefs.SetString(NOTIFICATIONS_IDS_KEY, ExtensionMethods.Join(",", notificationIds));
        PlayerPrefs.Save();
    }

    protected void LoadNotificationsIDs()
    {
        notificationIds = PlayerPrefs.GetString(NOTIFICATIONS_IDS_KEY, string.Empty).SplitToInts(',');
    }

    /// <summary>
    /// Schedules one notification for each still-locked element, at the moment its lock time since
    /// first run ends.
    /// </summary>
    public void SetCreateNotifications()
    {
        var initNotifs = SlimeCreator.Instance.UnavailableElements.ToArray();

        if (initNotifs == null)return;

        // Ids are built from lockMinutes, so elements with equal lock times share an id. Shuffling
        // makes which one Schedule keeps random.
        GameUtils.Shuffle(initNotifs);

        DateTime utcNow = DateTime.UtcNow;

        foreach (var i in initNotifs)
        {
            int id = i.lockMinutes + DIY_NOTIFICATION_START;

            // Example: first run at 10:00 UTC, lockMinutes 120, now 11:30 UTC gives a diff of 0.5
            // hours. The time is then applied to local now, so it fires in 30 minutes. Unlocks
            // already past are skipped.
            double diff = (Slimer.Instance.firstRunTime.AddMinutes(i.lockMinutes) - utcNow).TotalHours;
            if (diff < 0) continue;

            DateTime when = DateTime.Now.AddHours(diff);

            string title = string.Empty;
            string message = "New DIY slime unlocked!";
            string msgFull = Emoji("\ud83c\udf81 ") + message;
            Texture2D largeIcon = null;

            if (LONGLOCK_ELEMENT_NAME)
            {
                title = i.elementType == CreateElement.ElemType.proto ? "New Slime Unlocked !!!" : "New Decoration Unlocked !!!";
                message = i.elemName;
                // \ud83c\udf81	🎁 gift
                // \ud83c\udf89	🎉 party popper
                // \ud83c\udf8a	🎊 confetti ball
                // \ud83d\udca5	💥 collision symbol
                msgFull = Emoji("\ud83c\udf81\ud83c\udf89 ") + message + Emoji(" \ud83c\udf8a\ud83d\udca5");
            }

            if (LONGLOCK_LARGE_ICON)
            {
                largeIcon = i.elemPic.texture;
            }

            Schedule(id, when, title, msgFull, "longlock", i.lockMinutes.ToString(), largeIcon);
        }
    }

    /// <summary>
    /// Schedules an optional unlock notice at the next free-gacha time, then reminders at a fixed
    /// hour on remotely configured day offsets.
    /// </summary>
    protected void SetGachaNotifications()
    {
        if (Economics.EconomicsMode != Economics.Mode.Gacha || !GachaManager.Instance.Ready) return;

        string textUnlockTitle = FirebaseHelper.GetString("GachaNotificationUnlockTitle", "New Pack Arrived!");
        string textUnlockBody = FirebaseHelper.GetString("GachaNotificationUnlockBody", "Come and collect your cards!");
        string textReminderTitle = FirebaseHelper.GetString("GachaNotificationReminderTitle", "Your New Pack Is Waiting!");
        string textReminderBody = FirebaseHelper.GetString("GachaNotificationReminderBody", "Come and see what's inside!");
        textUnlockBody = textUnlockBody + Emoji(" \ud83d\udc8c");
        textReminderBody = textReminderBody + Emoji(" \ud83d\udc8c");

        // Cache so we choose notif only once per refresh.
        bool remindUnlock = false;

        Texture2D largeIcon = null;

        if (gachaNotificationPic.Count > 0)
        {
            int notificationPicIndex = FirebaseHelper.GetInt("gachaNotificationPic", 2);
            notificationPicIndex = Mathf.Clamp(notificationPicIndex, 0, gachaNotificationPic.Count - 1);
            largeIcon = gachaNotificationPic[notificationPicIndex];
        }

        // Create Gacha notifications anew.
        if (GachaManager.Instance.pendingGacha)
        {
            // The separate unlock notice is sent only if the remote flag is set or at most two
            // free gachas were given. Otherwise the first reminder carries the unlock text
            // instead.
            if (FirebaseHelper.GetBool("GachaNotificationUnlockMorning", false) || GachaManager.Instance.freeGachasGiven <= 2)
            {
                Schedule(GACHA_NOTIFICATION_START + 1, GachaManager.Instance.nextGachaTime, textUnlockTitle, textUnlockBody, "gacha", string.Empty, largeIcon);
                remindUnlock = false;
            }
            else
            {
                remindUnlock = true;
            }
        }

        float gachaNotifHour = FirebaseHelper.GetFloat("GachaNotificationHour", 17.5f);
        DateTime fromTime = !GachaManager.Instance.pendingGacha ? DateTime.Now : GachaManager.Instance.nextGachaTime;
        // Example: with hour 17.5 and a fromTime of 17:15, fromTime plus 20 minutes is 17:35,
        // which is past 17:30, so the first reminder moves to 17:30 the next day.
        DateTime atTime = fromTime.Date.AddHours(gachaNotifHour);
        if (fromTime.AddMinutes(20) > atTime) atTime = atTime.AddDays(1); // Too close to pending. Move next day.

        List<int> days = FirebaseHelper.GetString("GachaNotificationsDays", "0,1,3,6,7,10,15,20,30,67,101").SplitToInts(',');
		for (int i = 0; i < days.Count; ++i)
        {
			// Reminder ids are base + 100 + index, so each day offset gets its own slot.
			Schedule(GACHA_NOTIFICATION_START + 100 + i, atTime.AddDays(days[i]), !remindUnlock ? textReminderTitle : textUnlockTitle, !remindUnlock ? textReminderBody : textUnlockBody, "gacha", string.Empty, largeIcon);
            // Only the first reminder can use the unlock text.
            remindUnlock = false;
        }

        // Local test +1H, needs to be far enough for FREEGACHANEXTHOURS not to have advanced it.
        if (DEBUG_NOTIFICATION)
        {
            DateTime local = DateTime.Now.Date;
            DateTime startOfNextHourLocal = local.AddHours(DateTime.Now.Hour + 1);
            Schedule(GACHA_NOTIFICATION_START + 333, startOfNextHourLocal, textUnlockTitle, textUnlockBody, "gacha", string.Empty, largeIcon);
        }
    }

    protected void SetEnergyNotification()
    {
        if (ENERGY_NOTIFICATION)
        {
            string title = Emoji("\u26a1 ") + "Energy is Full !!!" + Emoji(" \u26a1");
            string msgFull = "Lu-Lu is waiting for your help.";

            // Schedules only when there is not enough energy for a quest: once when energy is
            // full, and again a day later.
            if (!Economics.Instance.IsEnergyForQuestAvailable())
            {
                DateTime when = DateTime.Now.Add(Economics.Instance.TimeToFullEnergy());
                Schedule(ENERGY_NOTIFICATION_START + 1, when, title, msgFull, "energy", Economics.Instance.Energy.ToString(), energyNotificationPic);

                DateTime then = when + new TimeSpan(1, 0, 0, 0);
                Schedule(ENERGY_NOTIFICATION_START + 2, then, title, msgFull, "energy", Economics.Instance.Energy.ToString(), energyNotificationPic);
            }

            if (DEBUG_NOTIFICATION)
            {
                DateTime when = DateTime.Now.Add(new TimeSpan(0, 0, 12));
                Schedule(DEBUG_NOTIFICATION_START + 44, when, title, msgFull, "energy", Economics.Instance.Energy.ToString(), energyNotificationPic);
            }
        }
    }

    protected string Emoji(string str)
    {
        // On SDK levels below 24 the emoji is dropped and an empty string is returned.
        if (DeadMosquito.AndroidGoodies.AGDeviceInfo.SDK_INT < 24)
        {
            return string.Empty;
        }

        return str;
    }

    /// <summary>
    /// Converts a local DateTime to milliseconds since 1970-01-01 UTC.
    /// </summary>
    protected long Timestamp(DateTime dt)
    {
        DateTime now = DateTime.Now;
        // The current local-to-UTC offset, e.g. +2 hours, is subtracted so that 12:00 local
        // becomes 10:00 UTC before the epoch ticks are removed.
        TimeSpan toUniversalTime = now - DateTime.UtcNow;

        DateTime uprisingDay = new DateTime(1970, 1, 1);
        return ((dt - toUniversalTime).Ticks - uprisingDay.Ticks) / TimeSpan.TicksPerMillisecond;
    }
}
