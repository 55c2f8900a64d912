/*
 * Loads data for the home screen from the session API: subjects, the next lesson with its coach
 * message, and the first level-exam subject. It exposes these as observable properties for
 * binding. Navigation commands all go through the shared MainViewModel. ApplyLevel turns the level
 * subject into card text, and OpenLevel follows the same branch order, so the button matches what
 * the card says. Completing a remediation item reloads everything. A parent PIN panel sends
 * overrides to the lock service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obnorix.Core.Api;
using Obnorix.StudentApp.Services;

namespace Obnorix.StudentApp.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    public ObservableCollection<SubjectDto> Subjects { get; } = new();
    [ObservableProperty] private NextLesson? _next;
    [ObservableProperty] private string? _coachMessage;
    [ObservableProperty] private bool _pinOpen;
    [ObservableProperty] private bool _hasLevel;
    [ObservableProperty] private bool _canCompleteLevel;

    /// <summary>
    /// Only ApplyLevel sets this field. OpenLevel and CompleteLevelAsync read it, so they act on
    /// the result of the last ApplyLevel call.
    /// </summary>
    private LevelSubject? _levelSubject;

    [ObservableProperty] private string _error = "";
    [ObservableProperty] private bool _loading = true;
    [ObservableProperty] private string _pinError = "";
    [ObservableProperty] private int _pinMinutes = 30;
    [ObservableProperty] private string _levelTitle = "";
    [ObservableProperty] private string _levelBody = "";
    [ObservableProperty] private string _levelAction = "";

    public HomeViewModel(MainViewModel main)
    {
        _main = main;
        // The task is discarded. Failures inside the try block are reported through Error instead.
        _ = LoadAsync();
    }

    public MainViewModel Main => _main;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Clearing Error here hides a previous failure once a reload starts. Loading is reset in
        // finally, even when a call fails.
        Loading = true; Error = "";
        try
        {
            var subjects = await _main.Session.Api.SubjectsAsync();
            // The list is cleared only after the fetch succeeds, so the old subjects stay visible
            // if the call throws.
            Subjects.Clear();
            foreach (var s in subjects.Subjects) Subjects.Add(s);
            // The calls run one after another. If a later call throws, earlier results stay
            // applied and the level card keeps its previous state.
            var next = await _main.Session.Api.NextLessonAsync();
            Next = next.Lesson; CoachMessage = next.Message;
            var level = await _main.Session.Api.LevelExamsAsync();
            ApplyLevel(level.Subjects.FirstOrDefault());
        }
        catch (Exception e) { Error = Text.ErrorMessage(e); }
        finally { Loading = false; }
    }
    [RelayCommand]
    private void OpenLesson(LessonSummary lesson) => _main.OpenLesson(lesson.Id);

    [RelayCommand]
    private void OpenNext()
    {
        if (Next is not null) _main.OpenLesson(Next.Id);
    }

    [RelayCommand]
    private void OpenLevel()
    {
        if (_levelSubject is not { } level) return;
        var today = level.Plan?.Today;
        // Today's remediation item opens as a lesson only when no retest is available. When both
        // exist, the retest wins.
        if (today is not null && !level.RetestAvailable)
        {
            _main.OpenLesson(today.LessonId);
            return;
        }
        // When a grade exists and no retest is available, the command does nothing; ApplyLevel
        // shows an empty action for that case.
        if (level.RetestAvailable || level.AssessedGrade is null)
            _main.StartLevelExam(level.SubjectCode, level.NameAr);
    }

    [RelayCommand]
    private async Task CompleteLevelAsync()
    {
        var item = _levelSubject?.Plan?.Today;
        if (item is null) return;
        try
        {
            await _main.Session.Api.CompleteRemediationAsync(item.ItemId);
            // Reloading fetches the plan again, so the card and CanCompleteLevel reflect the state
            // after completion.
            await LoadAsync();
        }
        catch (Exception e) { Error = Text.ErrorMessage(e); }
    }

    private void ApplyLevel(LevelSubject? subject)
    {
        _levelSubject = subject;
        if (subject is null)
        {
            HasLevel = false;
            return;
        }

        HasLevel = true;
        // This depends only on Today existing, so it stays true even when a retest takes over the
        // card text.
        CanCompleteLevel = subject.Plan?.Today is not null;
        var today = subject.Plan?.Today;
        if (today is not null && !subject.RetestAvailable)
        {
            LevelTitle = "تقوية اليوم";
            LevelBody = today.TitleAr + " · " + today.SkillNameAr;
            LevelAction = "افتح الدرس";
        }
        else if (subject.RetestAvailable)
        {
            LevelTitle = "إعادة امتحان " + subject.NameAr;
            // With no assessed grade yet, the body stays empty.
            LevelBody = subject.AssessedGrade is null ? "" : "المستوى الحالي: " + subject.AssessedGrade.NameAr;
            LevelAction = "ابدأ الإعادة";
        }
        else if (subject.AssessedGrade is null)
        {
            LevelTitle = "امتحان مستوى " + subject.NameAr;
            LevelBody = "لنعرف مستواك الفعلي في هذه المادة";
            LevelAction = "ابدأ الامتحان";
        }
        else
        {
            LevelTitle = "مستوى " + subject.NameAr + ": " + subject.AssessedGrade.NameAr;
            LevelBody = "الصف المدرسي يبقى كما هو";
            LevelAction = "";
        }
    }

    [RelayCommand]
    private void OpenVideos()
    {
        _main.ShowVideos();
    }

    /// <summary>
    /// This property does not raise change notifications by itself. OnStateChanged must be called
    /// after the session state changes.
    /// </summary>
    public bool HasParentPin => _main.Session.State?.HasParentPin ?? false;
    public void OnStateChanged() => OnPropertyChanged(nameof(HasParentPin));

    /// <summary>
    /// Toggling the panel also clears any stale error.
    /// </summary>
    [RelayCommand] private void TogglePin() { PinOpen = !PinOpen; PinError = ""; }
    public async Task SubmitPinAsync(string pin)
    {
        PinError = "";
        try
        {
            // A null result means success. A non-null result is turned into display text by
            // Text.PipeError. PinMinutes defaults to 30.
            var error = await _main.Lock.PinOverrideAsync(pin, PinMinutes);
            // The panel closes only on success, and the lock state is then refreshed.
            if (error is null) { PinOpen = false; await _main.RefreshLockAsync(); }
            else PinError = Text.PipeError(error);
        }
        catch (Exception e) { PinError = Text.ErrorMessage(e); }
    }
}
