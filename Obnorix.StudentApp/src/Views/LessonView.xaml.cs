using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Obnorix.Core.Content;
using Obnorix.StudentApp.ViewModels;

namespace Obnorix.StudentApp.Views;

/// <summary>The lesson page and its reader: shows LessonViewModel.Source in WebView2, holds every
/// top-level navigation to the rule of the source's kind, and hands the pages' messages to the
/// view model.</summary>
public partial class LessonView : UserControl
{
    private LessonViewModel? _lesson;
    private ContentSource? _shown;
    private Window? _window;

    public LessonView()
    {
        InitializeComponent();
        // Browser data lives with the user's data, not beside the exe.
        Reader.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnorixTawjihi", "WebView2"),
        };
        DataContextChanged += (_, _) => Attach(DataContext as LessonViewModel);
        Loaded += OnLoaded;
        Unloaded += (_, _) => Follow(null);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Follow(Window.GetWindow(this));
        if (Reader.CoreWebView2 is null)
        {
            await Reader.EnsureCoreWebView2Async();
            var core = Reader.CoreWebView2!;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.WebMessageReceived += OnMessage;
        }
        Show(_lesson?.Source);
    }

    /// <summary>LessonViewModel.IsActive follows whether the main window is active.</summary>
    private void Follow(Window? window)
    {
        if (_window is not null) { _window.Activated -= OnWindowActivity; _window.Deactivated -= OnWindowActivity; }
        _window = window;
        if (_window is null) return;
        _window.Activated += OnWindowActivity;
        _window.Deactivated += OnWindowActivity;
        OnWindowActivity(null, EventArgs.Empty);
    }

    private void OnWindowActivity(object? sender, EventArgs e)
    {
        if (_lesson is not null && _window is not null) _lesson.IsActive = _window.IsActive;
    }

    private void Attach(LessonViewModel? lesson)
    {
        if (_lesson is not null) _lesson.PropertyChanged -= OnLessonChanged;
        _lesson = lesson;
        if (_lesson is not null) _lesson.PropertyChanged += OnLessonChanged;
        OnWindowActivity(null, EventArgs.Empty);
        Show(_lesson?.Source);
    }

    private void OnLessonChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LessonViewModel.Source)) Show(_lesson?.Source);
    }

    private void Show(ContentSource? source)
    {
        var core = Reader.CoreWebView2;
        if (core is null) return;   // shown once the browser is ready
        _shown = source;
        switch (source?.Kind)
        {
            case ContentKind.Html:
                core.NavigateToString(source.Value);
                break;
            case ContentKind.Player:
                core.SetVirtualHostNameToFolderMapping(LessonViewModel.PlayerHost,
                    Path.Combine(AppContext.BaseDirectory, "Player"), CoreWebView2HostResourceAccessKind.Deny);
                core.Navigate(source.Value);
                break;
            case ContentKind.Url or ContentKind.Interactive:
                core.Navigate(source.Value);
                break;
            default:
                core.Navigate("about:blank");
                break;
        }
    }

    /// <summary>The rule of the shown kind; a page shown from a string may only be itself.</summary>
    private bool Allowed(string url) => _shown switch
    {
        { Kind: ContentKind.Url } s => UrlRules.Matches(url, s.Rules),
        { Kind: ContentKind.Player } => UrlRules.IsPlayerHost(url, LessonViewModel.PlayerHost),
        { Kind: ContentKind.Interactive } s => UrlRules.IsInteractivePlayer(url, s.Value),
        _ => url.StartsWith("data:", StringComparison.Ordinal) || url == "about:blank",
    };

    private async void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (Allowed(e.Uri)) return;
        e.Cancel = true;
        if (_lesson is not null) await _lesson.OnBlockedNavigationAsync(e.Uri);
    }

    /// <summary>Each kind's page speaks for itself only: the video file and player pages report
    /// time, the player page its video, the interactive activity its result.</summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_lesson is not { } lesson || _shown is not { } shown) return;
        JsonElement m;
        try { m = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch (JsonException) { return; }
        if (m.ValueKind != JsonValueKind.Object) return;
        string? Str(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        double? Num(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        bool Flag(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        switch (Str("type"), shown.Kind)
        {
            case ("time", ContentKind.Html or ContentKind.Player):
                lesson.OnPlayerTime(Num("t") ?? 0, Flag("playing"), Num("d"));
                break;
            case ("video", ContentKind.Player) when Str("id") != shown.ExpectedVideoId:
            case ("error", ContentKind.Player):
                await lesson.OnViolationAsync(Str("id") ?? "");
                break;
            case ("interactive", ContentKind.Interactive):
                await lesson.OnInteractiveAsync(Str("event") ?? "", Flag("completed"), Flag("passed"), Num("score"), Flag("unlocked"));
                break;
        }
    }
}
