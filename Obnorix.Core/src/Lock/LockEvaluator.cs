using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obnorix.Core.Api;
using Obnorix.Core.Security;

namespace Obnorix.Core.Lock
{
    /// <summary>What the service should enforce. Not a bool: the UI needs the reason, which is
    /// not discoverable from `Locked` alone.</summary>
    public sealed record LockDecision(bool Locked, LockReason Reason, DateTimeOffset? Until = null);

    public sealed record LockInputs(
        DeviceConfig? Config, string? UnlockToken, string DeviceUid, DateTimeOffset Now,
        DateTimeOffset? OverrideUntil = null);

    /// <summary>The pure lock decision. Every input is explicit, so every exit can be tested.
    /// Order: no config is not a lock; an active override comes next; bedtime beats an active
    /// schedule; then the policy itself; then the signed tokens that relax it.</summary>
    public static class LockEvaluator
    {
        public static LockDecision Evaluate(LockInputs input)
        {
            var config = input.Config;
            if (config is null) return new(false, LockReason.NoConfig);

            // Every time-of-day check below uses this local time, never the UTC instant.
            var local = TimeZoneInfo.ConvertTime(input.Now, ResolveZone(config.LocalTimezone));

            // A parent override lifts declared limits — including bedtime — which is the
            // whole point of an override; it never outlives its `until`.
            if (input.OverrideUntil is { } until && until > input.Now)
                return new(false, LockReason.ParentOverride, until);

            // Only a window with both ends parsing is honoured; a malformed bedtime is skipped,
            // not treated as locking all night.
            foreach (var limit in config.Limits.Where(l => l.Kind == "bedtime"))
            {
                if (TryParse(limit.BedtimeStart, out var from) && TryParse(limit.BedtimeEnd, out var to)
                    && InWindow(local, null, from, to))
                    return new(true, LockReason.Bedtime);
            }

            // An inactive policy never locks, but bedtime above still can.
            if (!config.Policy.IsActive) return new(false, LockReason.NotProvisioned);

            var windows = config.Policy.Schedule?.Windows;
            // A schedule with no windows imposes nothing; with windows, a time outside all of them
            // is unlocked.
            if (windows is not null && windows.Count > 0 && !windows.Any(w
                    => TryParse(w.Start, out var from) && TryParse(w.End, out var to)
                    && InWindow(local, w.Days, from, to)))
                return new(false, LockReason.OutsideSchedule);

            // The unlock only counts when the token carries an expiry and a not-before no more
            // than a minute ahead, tighter than the verifier's five minutes.
            if (input.UnlockToken is { Length: > 0 } token
                && VerifierFor(config.PublicKey) is { } verifier
                && verifier.Verify(token, "unlock", input.Now, input.DeviceUid) is { Expires: { } exp } claims
                && (claims.NotBefore is null || claims.NotBefore <= input.Now.AddMinutes(1)))
                // The unlock lasts until the token's own expiry.
                return new(false, LockReason.Unlocked, exp);

            return new(true, LockReason.Apps);
        }

        /// <summary>
        /// A malformed configured key yields no verifier, so unlock tokens are simply ignored
        /// rather than throwing out of Evaluate.
        /// </summary>
        private static TokenVerifier? VerifierFor(string publicKey)
        {
            try { return TokenVerifier.FromBase64(publicKey, "mivevia"); }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { return null; }
        }

        /// <summary>[start, end), in local time of day, "HH:MM". A window whose end is
        /// at or before its start wraps midnight and ATTRIBUTES THE NIGHT TO THE EVENING's day —
        /// 21:30–06:00 on Friday bedtime is Friday night, not Saturday morning.</summary>
        public static bool InWindow(DateTimeOffset local, IReadOnlyCollection<int>? days, TimeSpan start, TimeSpan end)
        {
            // Days use DayOfWeek numbering, Sunday 0 to Saturday 6; a null or empty list means
            // every day.
            bool DayOk(DayOfWeek d) => days is null || days.Count == 0 || days.Contains((int)d);
            var t = local.TimeOfDay;
            if (start <= end) return t >= start && t < end && DayOk(local.DayOfWeek);
            if (t >= start) return DayOk(local.DayOfWeek);          // evening, before midnight
            if (t < end) return DayOk(local.AddDays(-1).DayOfWeek);  // the early hours belong to yesterday
            return false;                                            // the gap between end and start
        }

        /// <summary>Local "HH:MM" → time of day. Insistent format — a typo must fail, not
        /// silently become 00:00 and quietly invert someone's schedule.</summary>
        public static bool TryParse(string? hhmm, out TimeSpan value)
            => TimeSpan.TryParseExact(hhmm ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// A blank id means the machine's own zone; an unknown id also falls back to it, except the
        /// named fixed-offset case.
        /// </summary>
        public static TimeZoneInfo ResolveZone(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return TimeZoneInfo.Local;
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                // A fixed fallback for this deployment's zone, on machines that lack ICU or
                // the tzdata package.
                return id == "Asia/Amman" ? TimeZoneInfo.CreateCustomTimeZone("Asia/Amman", TimeSpan.FromHours(3), "Amman", "Amman")
                                          : TimeZoneInfo.Local;
            }
        }
    }
}
