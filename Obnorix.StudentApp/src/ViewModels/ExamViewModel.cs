/*
 * View models for one exam attempt in a WPF student app. ExamViewModel starts an attempt through
 * the session API, either a regular exam by id or a level exam by subject code, and wraps each
 * returned question in a QuestionViewModel. It then runs a one-second dispatcher timer that
 * refreshes the countdown and submits on its own once the deadline passes. QuestionViewModel
 * builds option and match rows, relays their changes as IsAnswered notifications, and turns the
 * student's input into an AnswerDto chosen by question type. After a successful submit, the main
 * view model refreshes its lock state when the result carries an unlock, then shows the result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obnorix.Core.Api;
using Obnorix.StudentApp.Services;

namespace Obnorix.StudentApp.ViewModels;

public sealed partial class OptionViewModel : ObservableObject
{
    public OptionViewModel(long id, string body, string group, string? imageUrl = null)
    {
        Id = id;
        Body = body;
        Group = group;
        Picture = Pictures.Load(imageUrl);
    }

    public long Id { get; }
    public string Body { get; }
    public string Group { get; }
    public ImageSource? Picture { get; }
    public bool HasPicture => Picture is not null;
    /// <summary>
    /// Changes to this raise PropertyChanged, which the owning QuestionViewModel re-raises as
    /// IsAnswered.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

public sealed partial class QuestionViewModel : ObservableObject
{
    private MediaPlayer? _player;
    private bool _orderTouched;

    public QuestionViewModel(int number, ExamQuestion q)
    {
        Number = number;
        Id = q.Id;
        // An unrecognised type becomes "unknown", so IsAnswered is false and ToAnswer falls to its
        // default branch with no option selected.
        Type = q.IsKnown ? q.Type : "unknown";
        Body = q.Body;
        Picture = Pictures.Load(q.ImageUrl);
        AudioUrl = q.AudioUrl;
        // One group per single-choice question (radio), one per option in a multiple (checkbox).
        Options = new(q.Options.Select(o => new OptionViewModel(o.Id, o.Body,
            Type == "multiple" ? $"q{q.Id}o{o.Id}" : $"q{q.Id}", o.ImageUrl)));
        // This holds the same OptionViewModel instances as Options but in its own collection, so
        // reordering it leaves Options in display order.
        OrderItems = new(Options); // Order question starts in the displayed order
        // Every option becomes a left-hand row, and each row is offered the same q.Matches list; a
        // null Matches gives every row an empty choice list.
        Matches = new(q.Options.Select(o => new MatchRowViewModel(o.Id, o.Body, q.Matches ?? [])));
        foreach (var o in Options) o.PropertyChanged += (_, _) => OnPropertyChanged(nameof(IsAnswered));
        foreach (var m in Matches) m.PropertyChanged += (_, _) => OnPropertyChanged(nameof(IsAnswered));
    }

    public int Number { get; }
    public long Id { get; }
    public string Type { get; }
    public string Body { get; }
    public bool IsNumeric => Type == "numeric";
    public bool IsPicture => Type == "picture_choice";
    public bool IsChoice => Type is "mcq" or "true_false";
    public bool IsMultiple => Type == "multiple";

    public bool IsFill => Type == "fill";

    public bool IsOrder => Type == "order";

    public bool IsMatch => Type == "match";

    public bool IsUnknown => Type == "unknown";

    public ObservableCollection<OptionViewModel> OrderItems { get; }
    public ObservableCollection<MatchRowViewModel> Matches { get; }

    [RelayCommand]
    private void MoveUp(OptionViewModel item) => Move(item, -1);

    [RelayCommand]
    private void MoveDown(OptionViewModel item) => Move(item, 1);

    private void Move(OptionViewModel item, int delta)
    {
        var i = OrderItems.IndexOf(item);
        var to = i + delta;
        // Out-of-range moves do nothing: moving the first item up gives to = -1, and an item not
        // in the list gives i = -1.
        if (i < 0 || to < 0 || to >= OrderItems.Count) return;
        OrderItems.Move(i, to);
        // This is set after any real move, even one that later restores the starting order.
        _orderTouched = true;
        OnPropertyChanged(nameof(IsAnswered));
    }

    public ImageSource? Picture { get; }
    public bool HasPicture => Picture is not null;

    public string? AudioUrl { get; }
    public bool HasAudio => AudioUrl is not null;

    [RelayCommand]
    private void PlayPrompt()
    {
        // A relative or malformed URL is ignored without error.
        if (AudioUrl is null || !Uri.TryCreate(AudioUrl, UriKind.Absolute, out var uri)) return;
        _player ??= new MediaPlayer();  // reuse one player
        _player.Open(uri);
        _player.Play();
    }
    public ObservableCollection<OptionViewModel> Options { get; }

    /// Answered means something was actually chosen or typed — not that the question was seen.
    public bool IsAnswered => Type switch
    {
        "numeric" => Text.TryParseNumber(NumericText, out _),
        "fill" => !string.IsNullOrWhiteSpace(NumericText),
        "order" => _orderTouched,                 // the untouched arrangement is a guess, not an answer
        "match" => Matches.All(m => m.Selected is not null),
        "unknown" => false,
        _ => Options.Any(o => o.IsSelected),
    };

    /// <summary>
    /// This holds the typed text for both numeric and fill questions.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAnswered))]
    private string _numericText = "";

    /// <summary>
    /// The arguments are positional, so the order answer puts its id list in the sixth slot. For
    /// match, a row with LeftId 12 and picked option 40 gives the pair "12" → 40, and rows without
    /// a pick are left out. The default branch sends the first selected option id, and a number
    /// only for numeric questions whose text parses.
    /// </summary>
    public AnswerDto ToAnswer() => Type switch
    {
        "multiple" =>
            new(Id, null, null, OptionIds: Options.Where(o => o.IsSelected).Select(o => o.Id).ToList()),
        "fill" =>
            new(Id, null, null, Text: NumericText.Trim()),
        "order" =>  // the arrangement the student built — option ids, first piece to last
            new(Id, null, null, null, null, OrderItems.Select(o => o.Id).ToList(), null),
        "match" =>  // prompt id → the option picked against it
            new(Id, null, null, Pairs: Matches.Where(m => m.Selected is not null)
                .ToDictionary(m => m.LeftId.ToString(System.Globalization.CultureInfo.InvariantCulture), m => m.Selected!.Id)),
        _ => new(Id, Options.FirstOrDefault(o => o.IsSelected)?.Id,
            Type == "numeric" && Text.TryParseNumber(NumericText, out var n) ? n : null),
    };
}

public sealed partial class MatchRowViewModel(long leftId, string left, List<OptionDto> choices) : ObservableObject
{
    public long LeftId { get; } = leftId;
    public string Left { get; } = left;
    public List<OptionDto> Choices { get; } = choices;
    /// <summary>
    /// Setting this re-raises IsAnswered on the owning question through the subscription in its
    /// constructor.
    /// </summary>
    [ObservableProperty] private OptionDto? _selected;
}

public sealed partial class ExamViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly long _examId;
    private readonly string _lessonTitle = "";
    private readonly string? _subjectCode;
    /// <summary>
    /// This stays 0 until StartAsync succeeds, and both CanSubmit and TickAsync require it to be
    /// above 0.
    /// </summary>
    private long _attemptId;
    private DateTimeOffset _deadline;
    /// <summary>
    /// This is set only after the server accepts the submission, so a failed submit can be retried,
    /// by hand or by the next tick.
    /// </summary>
    private bool _submitted;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public ExamViewModel(MainViewModel main, long examId, string lessonTitle, string? subjectCode = null)
    {
        _main = main; _examId = examId; _lessonTitle = lessonTitle; _subjectCode = subjectCode;
        _timer.Tick += async (_, _) => await TickAsync();
        // The start is not awaited; StartAsync reports its own failures through Error.
        _ = StartAsync();
    }

    public ObservableCollection<QuestionViewModel> Questions { get; } = [];
    [ObservableProperty] private bool _loading = true;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _remaining = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] private bool _youngMode;
    public string Title => YoungMode ? "لعبة: " + _lessonTitle : "اختبار: " + _lessonTitle;

    /// False for an untimed exam, null limit included.
    [ObservableProperty] private bool _hasTimer;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _submitting;

    private async Task StartAsync()
    {
        try
        {
            var start = _subjectCode is null
                ? await _main.Session.Api.StartExamAsync(_examId)
                : await _main.Session.Api.StartLevelExamAsync(_subjectCode);
            _attemptId = start.Attempt.Id;
            // Only the server's duration is used, added to the local clock. A start at 10:00 with
            // expiry at 10:30 gives a deadline 30 minutes from now, whatever offset the two clocks
            // have.
            _deadline = DateTimeOffset.Now + (start.Attempt.ExpiresAt - start.Attempt.StartedAt);
            // A null or zero limit fails the pattern, so HasTimer is false.
            HasTimer = !start.Untimed && start.TimeLimitSeconds is > 0;
            YoungMode = start.YoungMode;
            var n = 1;
            // Questions are numbered from 1 in the order the server sends them.
            foreach (var q in start.Questions) Questions.Add(new(n++, q));
            // The timer runs whatever HasTimer says, and TickAsync submits once the computed
            // deadline passes.
            _timer.Start();
            // The first tick runs at once so Remaining is filled in without a one-second wait.
            await TickAsync();
        }
        catch (Exception ex) { Error = Text.ErrorMessage(ex); }
        finally { Loading = false; SubmitCommand.NotifyCanExecuteChanged(); }
    }

    private async Task TickAsync()
    {
        var left = _deadline - DateTimeOffset.Now;
        // 3,909 seconds left shows as "1:05:09", 249 seconds as "04:09", and a passed deadline as
        // "00:00".
        Remaining = left > TimeSpan.Zero
            ? left.ToString(left.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss") : "00:00";
        // The guards stop a second automatic submit while one is in flight or after one succeeded.
        if (left <= TimeSpan.Zero && !_submitted && !Submitting && _attemptId > 0) await SubmitAsync();
    }

    private bool CanSubmit() => !Submitting && _attemptId > 0 && !_submitted;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        // Setting Submitting disables SubmitCommand through NotifyCanExecuteChangedFor.
        Submitting = true; Error = "";
        try
        {
            // Every question produces an answer, unanswered ones included, with null fields.
            var answers = Questions.Select(q => q.ToAnswer()).ToList();
            var res = _subjectCode is null
                ? await _main.Session.Api.SubmitAttemptAsync(_attemptId, new(answers))
                : await _main.Session.Api.SubmitLevelAttemptAsync(_attemptId, new(answers));
            _submitted = true;
            _timer.Stop();                              // whether or not the follow-up worked
            // The lock state is refreshed before the result view is shown.
            if (res.Unlock is not null) await _main.RefreshLockAsync();

            _main.ShowResult(res.Result, res.Unlock);
        }
        catch (Exception ex) { Error = Text.ErrorMessage(ex); }
        finally { Submitting = false; }  // left true, a failed lookup locked the button forever
    }

    /// <summary>
    /// Stopping the timer first keeps a pending tick from submitting the attempt after leaving; the
    /// attempt is not submitted here.
    /// </summary>
    [RelayCommand]
    private void Cancel() { _timer.Stop(); _main.ShowHome(); }
}
