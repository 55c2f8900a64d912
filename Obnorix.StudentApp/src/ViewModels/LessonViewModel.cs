using System.Collections.ObjectModel;
using System.Net;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obnorix.Core;
using Obnorix.Core.Api;
using Obnorix.Core.Progress;
using Obnorix.StudentApp.Services;

namespace Obnorix.StudentApp.ViewModels;

/// <summary>One lesson: content (site, file, video or just text), progress and the exam that follows it.</summary>
public sealed partial class LessonViewModel : ObservableObject
{
    /// <summary>Virtual host for the player file, so relative asset paths (css/js) inside it resolve.</summary>
    public const string PlayerHost = "obnorix.player";

    private readonly MainViewModel _main;
    private readonly long? _lessonId;
    private readonly WatchTracker _tracker = new();
    private readonly DispatcherTimer _readingClock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _flushTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private double _readingPosition;
    private int? _reportedDuration;
    private bool _flushing;
    private readonly List<double[]> _unsaved = [];

    public ObservableCollection<string> KeyPoints { get; } = [];
    public ObservableCollection<Flashcard> Flashcards { get; } = [];

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _typeLabel = "";
    [ObservableProperty] private bool _loading = true;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private ContentSource? _source;
    [ObservableProperty] private ExamInfo? _exam;
    [ObservableProperty] private int _coveredSeconds;
    [ObservableProperty] private int _durationSeconds;
    [ObservableProperty] private bool _completed;
    [ObservableProperty] private bool _isInteractive;
    [ObservableProperty] private bool _passed;
    [ObservableProperty] private double? _score;
    [ObservableProperty] private double _requiredRatio = WatchTracker.DefaultRequiredRatio;
    [ObservableProperty] private string? _summary;
    [ObservableProperty] private TutorViewModel? _tutor;
    [ObservableProperty] private bool _showTutor;

    public bool IsActive { get; set; } = true;

    public LessonViewModel(MainViewModel main, long lessonId)
    {
        _main = main;
        _lessonId = lessonId;
        // The reading position only advances while the view is active, so a text, document or page
        // lesson left in the background still reports time but adds no new position to the tracker.
        _readingClock.Tick += (_, _) => _tracker.OnTime(IsActive ? ++_readingPosition : _readingPosition, IsActive);
        _flushTimer.Tick += async (_, _) => await FlushAsync();
        _ = LoadAsync();
    }

    /// <summary>External (unlinked) video details launched from the assigned-videos list.</summary>
    private LessonViewModel(MainViewModel main, ExternalVideoDto video)
    {
        _main = main;
        Title = video.Title;
        TypeLabel = Text.LessonType(video.Provider);
        _ = LoadVideoAsync(video);
    }

    /// <summary>Builds details for an external (unlinked) video that was assigned to the student.</summary>
    public static LessonViewModel ForVideo(MainViewModel main, ExternalVideoDto video) => new(main, video);

    private static readonly HashSet<string> VideoTypes = ["uploaded_video", "youtube", "vimeo"];

    /// <summary>The view was opened for a lesson, not for an assigned video.</summary>
    private bool IsLesson => _lessonId is not null;

    public bool HasAssets => Summary != null || KeyPoints.Count > 0 || Flashcards.Count > 0;

    /// <summary>
    /// Covered time is measured against the required share, not the full length, so reaching the
    /// ratio reads as 100%: with 600 s and a 0.9 ratio, 540 covered seconds gives 100, and 270
    /// gives 50.
    /// </summary>
    public double ProgressPercent =>
        IsInteractive ? (Completed ? 100 : 0)
        : DurationSeconds > 0 ? Math.Min(100, 100.0 * CoveredSeconds / (DurationSeconds * RequiredRatio))
        : (Completed ? 100 : 0);

    public bool CanTakeExam => Exam != null && Completed;

    public string ExamHint =>
        IsInteractive ? InteractiveHint
        : Exam == null ? "لا يوجد اختبار لهذا الدرس"
        : !Completed ? $"شاهد {RequiredRatio:P0} من الدرس على الأقل ليفتح الاختبار"
        : "أنهيت الدرس — يمكنك بدء الاختبار";

    private string InteractiveHint
    {
        get
        {
            var scoreText = Score is { } s ? $" — {Math.Round(s)}%" : "";
            return Passed ? "نجحت في هذا الدرس" + scoreText
                : Completed ? "أكملت الدرس" + scoreText
                : "أكمل النشاط التفاعلي ليُحسب الدرس";
        }
    }

    /// <summary>
    /// Derived properties and the exam command state are raised together whenever an input to them
    /// changes.
    /// </summary>
    private void NotifyProgress()
    {
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(CanTakeExam));
        OnPropertyChanged(nameof(ExamHint));
        TakeExamCommand.NotifyCanExecuteChanged();
    }

    partial void OnExamChanged(ExamInfo? value) => NotifyProgress();

    partial void OnCoveredSecondsChanged(int value) => NotifyProgress();

    partial void OnCompletedChanged(bool value) => NotifyProgress();

    partial void OnPassedChanged(bool value) => NotifyProgress();

    partial void OnScoreChanged(double? value) => NotifyProgress();

    private async Task LoadAsync()
    {
        try
        {
            // Views built for an assigned video have no lesson id and load through the video path
            // instead.
            if (_lessonId is null) return;

            var response = await _main.Session.Api.LessonAsync(_lessonId.Value);
            var l = response.Lesson;
            Title = l.TitleAr;
            TypeLabel = Text.LessonType(l.Type);
            CoveredSeconds = response.Progress.CoveredSeconds;
            DurationSeconds = l.DurationSeconds ?? 0;
            Completed = response.Progress.CompletedAt is not null;
            IsInteractive = response.Interactive is not null;
            Passed = response.Interactive?.Passed ?? false;
            Score = response.Interactive?.Score;
            // A missing or non-positive ratio from the lesson falls back to the tracker default.
            RequiredRatio = l.MinWatchRatio > 0 ? l.MinWatchRatio : WatchTracker.DefaultRequiredRatio;
            Summary = response.AiAssets.Summary;
            foreach (var p in response.AiAssets.KeyPoints) KeyPoints.Add(p);
            foreach (var f in response.AiAssets.Flashcards) Flashcards.Add(f);
            // Raised by hand because the asset collections change without a property setter.
            OnPropertyChanged(nameof(HasAssets));
            Source = await BuildSourceAsync(l, response.ExternalVideo, response.Interactive);
            Exam = response.Exam;
            // The reading clock only runs for text, document and page lessons; video lessons are
            // tracked through their page's reports, interactive ones by their result.
            if (Source?.Kind is ContentKind.Html or ContentKind.Url && !VideoTypes.Contains(l.Type)) _readingClock.Start();
            _flushTimer.Start();
            Tutor = _main.CreateTutor(lessonId: l.Id);
            NotifyProgress();
        }
        catch (Exception ex)
        {
            Error = Text.ErrorMessage(ex);
        }
        finally { Loading = false; }
    }

    private async Task LoadVideoAsync(ExternalVideoDto video)
    {
        try { Source = await PlayerSourceAsync(video.Id); }
        catch (Exception ex) { Error = Text.ErrorMessage(ex); }
        finally { Loading = false; }
    }

    private async Task<ContentSource?> BuildSourceAsync(LessonDetail l, ExternalVideoDto? video, InteractiveDto? interactive)
    {
        // An interactive activity runs from its launch address; one not available shows why.
        if (interactive is { Available: false }) { Error = interactive.Message ?? ""; return null; }
        if (interactive?.LaunchUrl is { } launchUrl) return new ContentSource(ContentKind.Interactive, launchUrl, [], null);
        switch (l.Type)
        {
            case "uploaded_video":
                if (l.ContentUrl != null) return new ContentSource(ContentKind.Html, PlayerPages.FileVideo(l.ContentUrl), [], null);
                break;
            case "pdf":
                // A document is limited to its own host and exact path.
                if (l.ContentUrl != null && Uri.TryCreate(l.ContentUrl, UriKind.Absolute, out var pdfUri))
                    return new ContentSource(ContentKind.Url, l.ContentUrl,
                        [new PathRule(pdfUri.Host, pdfUri.AbsolutePath)], null);
                break;
            case "web_link":
                if (l.ContentUrl != null && Uri.TryCreate(l.ContentUrl, UriKind.Absolute, out var pageUri))
                {
                    var rules = (_main.Session.State?.AllowedSites ?? [])
                        .SelectMany(s => s.PathRules ?? []).ToList();
                    // Keeps the path up to and including the last slash, so pages in the same
                    // folder are allowed: "/docs/intro/page.html" gives "/docs/intro/".
                    var folder = pageUri.AbsolutePath[..(pageUri.AbsolutePath.LastIndexOf('/') + 1)];
                    rules.Add(new PathRule(pageUri.Host, folder));
                    return new ContentSource(ContentKind.Url, l.ContentUrl, rules, null);
                }
                break;
            case "youtube" or "vimeo":
                // A hosted video with no approved video record sets an error and shows no content
                // instead of falling back to text.
                if (video == null) { Error = "هذا الفيديو لم تتم الموافقة عليه بعد."; return null; }
                return await PlayerSourceAsync(video.Id);
        }
        // Any other type, or a page, document or upload without a usable address, is shown as the
        // lesson body as text.
        return new ContentSource(ContentKind.Html, PlayerPages.TextLesson(l.Body ?? ""), [], null);
    }

    private async Task<ContentSource?> PlayerSourceAsync(long videoId)
    {
        var ticket = await _main.Session.Api.PlayVideoAsync(videoId);
        // A ticket the session rejects stops playback with an error and no content.
        if (!_main.Session.IsValidTicket(ticket)) { Error = "تذكرة التشغيل غير صالحة."; return null; }
        // The external id is URL-encoded because it goes into a query string.
        var url = $"https://{PlayerHost}/player.html" +
                  $"?provider={ticket.Provider}&id={WebUtility.UrlEncode(ticket.ExternalId)}";
        return new ContentSource(ContentKind.Player, url, [], ticket.ExternalId);
    }

    /// <summary>Progress reported by the player page (position and length in seconds).</summary>
    public void OnPlayerTime(double position, bool playing, double? duration)
    {
        // Only the first positive length is taken and only when the lesson had none, so a length
        // from the server is never overwritten; it is also kept for the next progress save.
        if (duration is > 0 && DurationSeconds <= 0)
        {
            _reportedDuration = (int)duration.Value;
            DurationSeconds = _reportedDuration.Value;
        }
        _tracker.OnTime(position, playing);
    }

    /// <summary>The player page reported a disallowed video (removed from the list/public/playback error).</summary>
    public async Task OnViolationAsync(string videoId)
    {
        Source = null;
        Error = "تم إيقاف التشغيل: هذا الفيديو غير مسموح.";
        await _main.Lock.ReportAsync("blocked_video",
            new() { ["external_id"] = videoId, ["lesson_id"] = _lessonId?.ToString() });
    }

    /// <summary>An interactive course module reported its state (completed / passed / exit).</summary>
    public async Task OnInteractiveAsync(string evt, bool completed, bool passed, double? score, bool unlocked)
    {
        if (evt == "exit") await BackAsync();
        else
        {
            // Completion and passing only ever turn on here, and passing also counts as
            // completion; a missing score keeps the previous one.
            Completed |= completed || passed;
            Passed |= passed;
            Score = score ?? Score;
            if (unlocked) await _main.Lock.RefreshAsync();
        }
    }

    /// <summary>The player page attempted a navigation the policy rejected.</summary>
    public Task OnBlockedNavigationAsync(string url) =>
        _main.Lock.ReportAsync("blocked_url", new()
        {
            ["url"] = url.Length > 300 ? url[..300] : url,
            ["lesson_id"] = _lessonId?.ToString(),
        });

    /// <summary>Pushes buffered progress seconds to the server.</summary>
    private async Task FlushAsync()
    {
        // Skips when a save is already in flight, when nothing is waiting to be saved, or when the
        // view is inactive, so timer ticks never overlap and a backgrounded lesson never posts
        // progress.
        if (_flushing || (!_tracker.HasPending && _unsaved.Count == 0) || !IsActive) return;
        _flushing = true;
        try
        {
            // The drained segments stay here until a save succeeds, so a failed save sends them
            // again with the next one.
            _unsaved.AddRange(_tracker.Take());
            var response = await _main.Session.Api.RecordProgressAsync(_lessonId!.Value,
                new ProgressRequest([.. _unsaved], _reportedDuration));
            _unsaved.Clear();
            // Server values replace the local ones after each save; the required ratio stays.
            CoveredSeconds = response.Progress.CoveredSeconds;
            Completed = response.Progress.CompletedAt is not null;
            NotifyProgress();
        }
        catch { }
        finally { _flushing = false; }
    }

    [RelayCommand(CanExecute = nameof(CanTakeExam))]
    private async Task TakeExamAsync()
    {
        // Timers stop and progress is flushed before leaving, so the last seconds are saved before
        // the exam or the next screen opens.
        await StopAsync();
        _main.StartExam(Exam!.Id, Title);
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        await StopAsync();
        // A lesson opened from "المتابعة"/"يجب مشاهدته" is home content; one opened from a category is a video.
        if (IsLesson) _main.ShowHome();
        else _main.ShowVideos();
    }

    [RelayCommand]
    private void ToggleTutor() => ShowTutor = !ShowTutor;

    private async Task StopAsync()
    {
        _readingClock.Stop();
        _flushTimer.Stop();
        await FlushAsync();
        Source = null;
    }
}
