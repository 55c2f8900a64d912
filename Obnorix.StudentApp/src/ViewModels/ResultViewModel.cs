/*
 * Turns an ExamResult into numbered answer rows and one summary message. While some wrong answers
 * still lack AI explanations, it may keep fetching the attempt in the background and fill those
 * in. AnswerViewModel builds its display strings once; only AiExplanation is observable, so the
 * background poll can update it later. The Home command returns to the main view model's home
 * page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obnorix.Core.Api;
using Obnorix.StudentApp.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Obnorix.StudentApp.ViewModels;

public sealed partial class AnswerViewModel : ObservableObject
{
    public AnswerViewModel(int number, AnswerResult a)
    {
        Number = number;
        QuestionId = a.QuestionId;
        Question = a.Question;
        // A null IsCorrect counts as incorrect here and in the explanation checks below.
        IsCorrect = a.IsCorrect == true;
        Explanation = a.Explanation;
        YourAnswer = "إجابتك: " + (a.YourAnswer ?? "لم تُجب");
        // The correct answer appears only for a wrong or unanswered question whose result carries
        // one; otherwise it stays null.
        CorrectAnswer = a.IsCorrect == true || a.CorrectAnswer is null ? null : "الإجابة الصحيحة: " + a.CorrectAnswer;
        _aiExplanation = a.AiExplanation;
    }

    public int Number { get; }
    public long QuestionId { get; }
    public string? Question { get; }
    public bool IsCorrect { get; }
    public string? Explanation { get; }
    public string YourAnswer { get; }
    public string? CorrectAnswer { get; }

    [ObservableProperty] private string? _aiExplanation;
}

public sealed partial class ResultViewModel : ObservableObject
{
    public ResultViewModel(MainViewModel main, ExamResult result, UnlockGrantInfo? unlock)
    {
        _main = main;
        _attemptId = result.AttemptId;

        Score = result.Score ?? 0;
        Passed = result.Passed == true;

        // Rows are numbered from 1 in the order the result lists them.
        int n = 1;
        foreach (var a in result.Answers)
            Answers.Add(new AnswerViewModel(n++, a));

        // A server message wins. Next comes an unlock grant with its expiry time, then pass or
        // fail text. For example, Message null, unlock null and Passed true give the pass text.
        UnlockMessage = result.Message
            ?? (unlock is not null
                ? $"أحسنت! فُتح الجهاز حتى {Text.Time(unlock.ExpiresAt)}"
                : Passed ? "نجحت! أكمل المزيد من الدروس للحصول على وقت فتح."
                         : "لم تنجح هذه المرة. راجع الدرس وحاول مرة أخرى.");

        // AI explanations arrive asynchronously; poll until they do or we give up.
        if (result.Message is null
            && Answers.Any(a => !a.IsCorrect && a.AiExplanation is null)
            && main.Session.State?.AiEnabled == true)
        {
            // The poll runs without being awaited and starts only when there is no server message,
            // at least one wrong answer lacks an explanation, and the session state has AI
            // enabled.
            _ = PollExplanationsAsync();
        }
    }

    private readonly MainViewModel _main;
    private readonly long _attemptId;

    public ObservableCollection<AnswerViewModel> Answers { get; } = new();

    public double Score { get; }
    public bool Passed { get; }
    public string UnlockMessage { get; }

    [ObservableProperty] private bool _waitingForAi;

    private async Task PollExplanationsAsync()
    {
        WaitingForAi = true;
        // An HttpRequestException, TaskCanceledException or ApiException ends polling silently,
        // leaving missing explanations empty.
        try
        {
            // ~2 minutes max at 5s intervals.
            for (int i = 0; i < 24 && Answers.Any(a => !a.IsCorrect && a.AiExplanation is null); i++)
            {
                // The delay precedes each fetch, so the first request goes out five seconds after
                // the page is built, and the loop condition stops polling once every wrong answer
                // has an explanation.
                await Task.Delay(TimeSpan.FromSeconds(5));
                var again = (await _main.Session.Api.AttemptAsync(_attemptId)).Result!;
                foreach (var a in again.Answers.Where(a => a.AiExplanation is not null))
                {
                    // Matching is by QuestionId; returned answers with no matching row are
                    // ignored.
                    var target = Answers.FirstOrDefault(x => x.QuestionId == a.QuestionId);
                    if (target is not null) target.AiExplanation = a.AiExplanation;
                }
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
        { }
        finally { WaitingForAi = false; }
    }

    [RelayCommand]
    private void Home() => _main.ShowHome();
}
