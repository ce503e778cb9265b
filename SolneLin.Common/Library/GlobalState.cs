using System;
using SolneLin.Common.Backend.DataObjects;

namespace SolneLin.Common.Library
{
    public class GlobalState
    {
        public bool PushNotificationsEnabled { get; set; } = true;

        public bool NotificationsEnabled { get; set; } = true;

        public bool VibrationsEnabled { get; set; } = true;

        /// <summary>
        /// UTC; push is blocked while this lies ahead.
        /// </summary>
        public DateTime PushNotificationsBlockedUntil { get; set; } = DateTime.MinValue;

        public PushSettings PushSettings { get; set; } = new PushSettings();

        /// <summary>
        /// The OpenVK instance, for example http://127.0.0.1:5080.
        /// </summary>
        public string ServerUrl { get; set; }

        public string AccessToken { get; set; }
    }
}
