/*
 * Polls a lock service every three seconds through LockClient and maps each LockState onto
 * observable flags, a status text and the current page. StartAsync runs one poll right away before
 * starting the timer, so the first state shows without a three-second wait. Apply is where state
 * from polling, from pairing or from RefreshLockAsync reaches the UI. It forces the pairing page
 * while the device is unpaired or needs repair, and otherwise keeps the page already shown. Each
 * navigation method replaces CurrentPage with a new page view model that holds a reference back to
 * this object.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obnorix.Core.Api;
using Obnorix.Core.Ipc;
using Obnorix.StudentApp.Services;
using Obnorix.StudentApp.Views;
using System;
using System.Windows.Threading;

namespace Obnorix.StudentApp.ViewModels;

/// <summary>
/// Drives the student shell: polls the lock service, decides whether to show
/// the pairing screen or the home, and exposes the current page.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    public MainViewModel(LockClient lockClient, AppSession session)
    {
        Lock = lockClient;
        Session = session;

        // Ticks only fire after StartAsync has started the timer, and DispatcherTimer raises them
        // on the dispatcher thread, so bound properties change on the UI thread.
        _poll.Tick += async (_, _) => await PollAsync();
    }

    public LockClient Lock { get; }
    public AppSession Session { get; }

    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(3) };

    [ObservableProperty] private ObservableObject? _currentPage;
    [ObservableProperty] private bool _isLocked = true;
    [ObservableProperty] private bool _serviceDown;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _studentName = "";

    public async Task StartAsync()
    {
        await PollAsync();
        _poll.Start();
    }

    private async Task PollAsync()
    {
        LockState? state;
        // Only these four exception types count as the service being down; any other exception
        // from StateAsync propagates out of PollAsync.
        try { state = await Lock.StateAsync(); }
        catch (Exception e) when (e is System.IO.IOException or TimeoutException
                                     or OperationCanceledException or UnauthorizedAccessException)
        { state = null; }

        // When state is null, only ServiceDown and StatusText change; IsLocked and the current
        // page keep their last values.
        ServiceDown = state is null;
        if (state is null)
        {
            StatusText = "خدمة القفل لا تعمل. أعد تشغيل الجهاز أو تواصل مع ولي الأمر.";
            return;
        }

        Apply(state);
    }

    public void Apply(LockState state)
    {
        Session.Update(state);
        // For example, Paired=true, NeedsRepair=false and Locked=false give false; flipping any
        // one of the three makes it true.
        IsLocked = !state.Paired || state.NeedsRepair || state.Locked;
        StudentName = state.StudentName ?? "";
        StatusText = Text.LockReason(state.Reason, state.Until);

        if (!state.Paired || state.NeedsRepair)
        {
            // The type check keeps the existing pairing page across polls, so a code being typed
            // or an error being shown is not discarded every three seconds.
            if (CurrentPage is not PairingViewModel)
                CurrentPage = new PairingViewModel(this, state.NeedsRepair);
            return;
        }

        // A page an exam has replaced stays until the student explicitly goes back.
        if (CurrentPage is null or PairingViewModel)
            ShowHome();
        else if (CurrentPage is HomeViewModel home)
            home.OnStateChanged();
    }

    /// <summary>
    /// The attribute also generates ShowHomeCommand for binding; Apply and page view models call
    /// the method directly.
    /// </summary>
    [RelayCommand]
    public void ShowHome() => CurrentPage = new HomeViewModel(this);

    public void OpenLesson(long lessonId) => CurrentPage = new LessonViewModel(this, lessonId);

    public void OpenVideo(ExternalVideoDto video) =>
        CurrentPage = LessonViewModel.ForVideo(this, video);

    public TutorViewModel CreateTutor(long lessonId) => new(Session, lessonId);

    public void ShowVideos() => CurrentPage = new VideosViewModel(this);

    public void StartExam(long examId, string title) => CurrentPage = new ExamViewModel(this, examId, title, null);

    /// <summary>
    /// Passes 0 as the exam id together with the subject code, where StartExam passes a real id and
    /// null.
    /// </summary>
    public void StartLevelExam(string subjectCode, string title) =>
        CurrentPage = new ExamViewModel(this, 0, title, subjectCode);

    public void ShowResult(ExamResult result, UnlockGrantInfo? unlock) =>
        CurrentPage = new ResultViewModel(this, result, unlock);

    /// <summary>Re-reads lock state; used after an exam may have unlocked the device.</summary>
    public async Task RefreshLockAsync()
    {
        try
        {
            // A null result leaves everything as it was, and unlike PollAsync a failure here does
            // not set ServiceDown or change the status text.
            var state = await Lock.RefreshAsync();
            if (state is not null) Apply(state);
        }
        catch (Exception e) when (e is System.IO.IOException or TimeoutException or OperationCanceledException)
        { }
    }
}
