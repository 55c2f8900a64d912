using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obnorix.Core.Lock
{
    /// <summary>app_exe comparison: against the case-folded base name with ONE trailing ".exe"
    /// removed — removed exactly once, via a known suffix, never by string splitting — and no
    /// path segment.</summary>
    public sealed class AppRules
    {
        /// <summary>Always protected, no matter the policy: the program's own processes and
        /// everything Windows needs to stay upright.</summary>
        public static readonly IReadOnlySet<string> OwnApps = new HashSet<string>(
            ["obnorix.studentapp", "obnorix.sessionagent", "obnorix.lockservice"], System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lookups use OrdinalIgnoreCase, so the mixed-case entry still matches normalized
        /// lower-case names.
        /// </summary>
        public static readonly IReadOnlySet<string> SystemApps = new HashSet<string>(
        [
            "explorer", "dwm", "csrss", "winlogon", "wininit", "lsass", "services", "smss", "svchost",
            "fontdrvhost", "sihost", "ctfmon", "conhost", "taskhostw", "dllhost", "runtimebroker",
            "searchhost", "searchapp", "startmenuexperiencehost", "shellexperiencehost", "textinputhost",
            "applicationframehost", "lockapp", "logonui", "userinit", "audiodg", "securityhealthsystray",
            "securityhealthservice", "smartscreen", "msedgewebview2", "widgetservice",
            "systemsettingsbroker", "useroobebroker", "credentialuibroker", "consent", "osk", "magnify",
            "narrator", "utilman", "atbroker", "wudfhost", "ShellHost"
        ], System.StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _allowed;

        /// <summary>
        /// A null list means nothing beyond the protected apps is allowed; entries are normalized
        /// the same way as queried names.
        /// </summary>
        public AppRules(IEnumerable<string> allowedWhileLocked)
            => _allowed = new HashSet<string>(
                (allowedWhileLocked ?? System.Array.Empty<string>()).Select(Normalize),
                System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Bare, lower-cased process name: folded once, stripped once.</summary>
        public static string Normalize(string processNameOrPath)
        {
            // Both path separators Path recognises are stripped, so "C:\\x\\Foo.EXE" and "foo"
            // both normalize to "foo".
            string baseName = Path.GetFileName(processNameOrPath.Trim());
            return baseName.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                ? baseName[..^4].ToLowerInvariant()
                : baseName.ToLowerInvariant();
        }

        /// <summary>The usage id: the bare name with ONE ".exe".</summary>
        public static string UsageId(string processName) => Normalize(processName) + ".exe";

        public static bool IsProtected(string processName)
        {
            string n = Normalize(processName);
            return OwnApps.Contains(n) || SystemApps.Contains(n);
        }

        public bool IsAllowedWhileLocked(string processName)
            => IsProtected(processName) || _allowed.Contains(Normalize(processName));
    }
}
