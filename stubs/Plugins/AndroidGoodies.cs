// Stand-in for Android Goodies (DeadMosquito.AndroidGoodies): local notifications, device info and
// app links. Posted notifications are recorded in AGNotificationManager.Notifications and printed;
// whether the app was opened through a tapped notification, and that notification's parameters,
// are what the host sets (HostOpenedViaNotification). The device runs Android 10 (SDK 29).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeadMosquito.AndroidGoodies
{
    public class Notification
    {
        public int Id;
        public DateTime Time;
        public readonly string ChannelId;
        public readonly Dictionary<string, string> Parameters;
        public long When;
        public string Title, Text, SmallIcon;
        public Texture2D LargeIcon;

        Notification(string channelId, Dictionary<string, string> parameters)
        {
            ChannelId = channelId;
            Parameters = parameters ?? new Dictionary<string, string>();
        }

        public class Builder
        {
            readonly Notification n;

            public Builder(string channelId, Dictionary<string, string> parameters) { n = new Notification(channelId, parameters); }

            public Builder SetWhen(long when) { n.When = when; return this; }
            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetSmallIcon(string iconName) { n.SmallIcon = iconName; return this; }
            public Builder SetLargeIcon(Texture2D icon) { n.LargeIcon = icon; return this; }
            public Notification Build() { return n; }
        }
    }

    public class NotificationChannel
    {
        public readonly string Id, Name;
        public readonly AGNotificationManager.Importance Importance;

        public NotificationChannel(string id, string name, AGNotificationManager.Importance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }
    }

    public static class AGNotificationManager
    {
        public enum Importance { None, Min, Low, Default, High }

        /// <summary>Scheduled or shown notifications, in posting order.</summary>
        public static readonly List<Notification> Notifications = new List<Notification>();
        public static readonly List<NotificationChannel> Channels = new List<NotificationChannel>();

        /// <summary>Host only: whether the user allows notifications for the app.</summary>
        public static bool HostNotificationsEnabled = true;
        static Dictionary<string, string> openedWith;

        static AGNotificationManager()
        {
            Host.Reset += () =>
            {
                Notifications.Clear();
                Channels.Clear();
                HostNotificationsEnabled = true;
                openedWith = null;
            };
        }

        /// <summary>Host only: the app is (re)opened by tapping a notification with these parameters; null: opened normally.</summary>
        public static void HostOpenedViaNotification(Dictionary<string, string> parameters)
        {
            openedWith = parameters;
        }

        /// <summary>
        /// Reads only the host flag here, whereas Android Goodies asks the system whether the app's
        /// notifications are enabled.
        /// </summary>
        public static bool AreNotificationsEnabled { get { return HostNotificationsEnabled; } }
        public static bool IsAppOpenedViaNotification { get { return openedWith != null; } }

        public static string GetNotificationParameter(string key)
        {
            string value;
            return openedWith != null && openedWith.TryGetValue(key, out value) ? value : null;
        }

        public static void CreateNotificationChannel(NotificationChannel channel)
        {
            Channels.RemoveAll(c => c.Id == channel.Id);
            Channels.Add(channel);
        }

        /// <summary>
        /// Only records and logs here; nothing is shown at that time, unlike Android Goodies, which
        /// schedules a real system notification.
        /// </summary>
        public static void Notify(int id, Notification notification, DateTime when)
        {
            notification.Id = id;
            notification.Time = when;
            Notifications.RemoveAll(n => n.Id == id);
            Notifications.Add(notification);
            Debug.Log("Notification scheduled: id=" + id + " title=\"" + notification.Title + "\" text=\"" + notification.Text + "\" time=" + when.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static void CancelScheduledNotification(int id)
        {
            if (Notifications.RemoveAll(n => n.Id == id && n.Time > DateTime.Now) > 0)
                Debug.Log("Notification cancelled: id=" + id);
        }

        /// <summary>Removes the notifications already shown (their time has come); scheduled ones stay.</summary>
        public static void CancelAll()
        {
            int n = Notifications.RemoveAll(x => x.Time <= DateTime.Now);
            if (n > 0) Debug.Log("Notifications cleared: " + n);
        }
    }

    public static class AGDeviceInfo
    {
        /// <summary>
        /// Fixed at 29 here, whereas Android Goodies reads the running device's API level.
        /// </summary>
        public static readonly int SDK_INT = 29;
    }

    public static class AGApps
    {
        /// <summary>
        /// Only logs here, whereas Android Goodies opens the profile in the Instagram app or
        /// browser.
        /// </summary>
        public static void OpenInstagramProfile(string profileId)
        {
            Debug.Log("Open Instagram profile: " + profileId);
        }
    }
}
