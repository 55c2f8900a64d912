using System.Collections.Generic;
using System.Linq;
using Obnorix.Core.Api;

namespace Obnorix.Core.Lock
{
    /// <summary>A daily limit is a fact about time in use, so it uses the live per-app counter,
    /// never a timestamp-derived one. bedtime is deliberately not evaluated here: it needs the
    /// local clock.</summary>
    public static class LimitEvaluator
    {
        /// <summary>
        /// Returns the first exceeded limit in configured order, or null when none applies.
        /// </summary>
        public static LimitDto? Exceeded(string processName, IReadOnlyDictionary<string, double> todaySecondsByApp, DeviceConfig config)
        {
            if (AppRules.IsProtected(processName)) return null;     // protected apps are never limited

            string app = AppRules.Normalize(processName);
            var categories = config.AppCategories ?? new();
            // Categories may be keyed with or without ".exe"; the ".exe" key is tried first.
            string? CategoryOf(string a) => categories.TryGetValue(a + ".exe", out var c) || categories.TryGetValue(a, out c) ? c : null;
            string? category = CategoryOf(app);

            foreach (var limit in config.Limits)
            {
                // A limit missing minutes or target never fires, and bedtime falls to the default
                // arm as well.
                if (limit.DailyMinutes is not { } minutes || limit.Target is null) continue;
                double? used = limit.Kind switch
                {
                    "app" when AppRules.Normalize(limit.Target) == app
                        => todaySecondsByApp.Where(kv => AppRules.Normalize(kv.Key) == app).Sum(kv => kv.Value),
                    "category" when category == limit.Target
                        => todaySecondsByApp.Where(kv => CategoryOf(AppRules.Normalize(kv.Key)) == category).Sum(kv => kv.Value),
                    _ => null
                };
                // A null usage compares false, so a non-matching limit is skipped. Example: 30
                // minutes trips at 1800 seconds used, inclusive.
                if (used >= minutes * 60) return limit;
            }
            return null;
        }
    }
}
