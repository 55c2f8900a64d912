using System.Text.RegularExpressions;
using Obnorix.Core.Api;

namespace Obnorix.Core.Content;

/// <summary>
/// Decides whether a navigation inside the content WebView is allowed
/// (allow-list built from the server rule set).
/// </summary>
public static class UrlRules
{
    /// <summary>True when the URL matches any allow-list rule (https only).</summary>
    public static bool Matches(string? url, IEnumerable<PathRule> rules)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u))
            return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;

        var host = u.Host.ToLowerInvariant();
        // Unescaping first lets rules match decoded paths, so "%2F" compares as "/".
        var path = u.AbsolutePath.Length == 0 ? "/" : Uri.UnescapeDataString(u.AbsolutePath);

        foreach (var rule in rules)
        {
            // Rules for other hosts are skipped; host comparison ignores case on both sides.
            if (!string.Equals(rule.Host, host, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(rule.Regex))
            {
                try
                {
                    // The 50 ms timeout bounds each server-supplied pattern, and a rule that times
                    // out or fails to parse counts as no match.
                    if (Regex.IsMatch(path, rule.Regex,
                            RegexOptions.None, TimeSpan.FromMilliseconds(50)))
                        return true;
                }
                catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException)
                {
                    // malformed server rule: ignore it, keep scanning others
                }
                // A rule with a regex never falls back to its prefix, even when the regex fails.
                continue;
            }
            // A missing prefix means "/", which allows every path on that host.
            if (path.StartsWith(rule.Prefix ?? "/", StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>True when the URL is the interactive /play surface of the portal itself.</summary>
    public static bool IsInteractivePlayer(string? url, string launchUrl)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target)) return false;
        if (!Uri.TryCreate(launchUrl, UriKind.Absolute, out var launch)) return false;
        // Scheme, host and port must all equal the launch URL's, so another port on the same host
        // does not count.
        return target.Scheme == launch.Scheme
            && string.Equals(target.Host, launch.Host, StringComparison.OrdinalIgnoreCase)
            && target.Port == launch.Port
            && target.AbsolutePath.StartsWith("/play/", StringComparison.Ordinal);
    }

    /// <summary>True when the URL is the configured local host (any path).</summary>
    public static bool IsPlayerHost(string? url, string localHost)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target)) return false;
        // Only https counts, and any path or port on the host is accepted.
        return target.Scheme == Uri.UriSchemeHttps
            && string.Equals(target.Host, localHost, StringComparison.OrdinalIgnoreCase);
    }
}
