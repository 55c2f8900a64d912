/*
 * Site record with path rules, each rule optionally carrying a Regex, defaulting to null.
 */
using System.Collections.Generic;

namespace Obnorix.Core.Api
{
    public sealed record PathRule(string Host, string? Prefix, string? Regex = null);
    public sealed record SiteDto(long Id, string Title, string Url, List<PathRule> PathRules, long? SubjectId);
}
