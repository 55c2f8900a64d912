/*
 * Holds content kind, value, path rules and an optional expected video id.
 */
using Obnorix.Core.Api;

namespace Obnorix.StudentApp.ViewModels;

public sealed record ContentSource(
    ContentKind Kind,
    string Value,
    IReadOnlyList<PathRule> Rules,
    string? ExpectedVideoId = null);
