using System;
using System.Collections.Generic;

namespace LanviVan
{
    /// <summary>
    /// Where a caught exception goes instead of a silent catch: logged once per place, quiet on
    /// repeats. Cheap enough for getters that run every frame.
    /// </summary>
    internal static class Faults
    {
        // where | exception type | the method that threw.
        private static readonly HashSet<string> _reported = new HashSet<string>();

        public static void Note(Exception e, string where = null)
        {
            if (e == null) return;
            var log = Plugin.Log;
            // Before the logger exists nothing is marked, so the first fault after it still shows.
            if (log == null) return;
            var site = e.TargetSite;
            var key = where + "|" + e.GetType().FullName + "|" + (site != null ? site.DeclaringType + "." + site.Name : e.Message);
            if (!_reported.Add(key)) return;
            log.LogWarning($"[LanviVan] {where ?? "Caught"}: {e.GetType().Name}: {e.Message} (further repeats stay quiet)\n{e}");
        }
    }
}
