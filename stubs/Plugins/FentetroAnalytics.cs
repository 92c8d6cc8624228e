// Stand-in for the fentetro analytics plug-in (fentetro.analytics). No analytics service: each event
// is logged with its parameters.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace fentetro.analytics
{
    public static class AnalyticsManager
    {
        public static void LogEvent(string eventName, Dictionary<string, object> parameters = null)
        {
            string p = parameters == null ? "" : string.Join(", ", parameters.Select(kv => kv.Key + "=" + kv.Value));
            Debug.Log("Analytics event: " + eventName + (p.Length > 0 ? " {" + p + "}" : ""));
        }
    }
}
