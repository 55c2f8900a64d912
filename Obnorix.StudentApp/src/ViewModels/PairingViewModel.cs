/*
 * Collects a pairing code and sends it to the lock service through the main view model's
 * LockClient. A returned state goes to MainViewModel.Apply, which replaces this page with home
 * once the state is paired and needs no repair. The repair flag changes only the title and hint
 * shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obnorix.StudentApp.Services;
using System.Threading.Tasks;

namespace Obnorix.StudentApp.ViewModels;

public sealed partial class PairingViewModel : ObservableObject
{
    public PairingViewModel(MainViewModel main, bool repair)
    {
        _main = main;
        _repair = repair;
        _code = "";
        _error = "";
    }

    private readonly MainViewModel _main;
    private readonly bool _repair;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private string _code;

    [ObservableProperty] private string _error;
    [ObservableProperty] private bool _busy;

    public string Title => _repair ? "أعد ربط الجهاز" : "ربط الجهاز بحساب الطالب";

    public string Hint => _repair
        ? "أزال ولي الأمر هذا الجهاز أو انتهت صلاحيته. يبقى القفل فعالاً حتى يُربط من جديد."
        : "من تطبيق ولي الأمر اختر الطالب ثم \"ربط جهاز\" وأدخل الرمز الظاهر هنا (مثل AB12-3456).";

    /// <summary>
    /// The length is checked after trimming, so "AB12-3456" (9 characters) enables pairing while a
    /// 5-character code does not; Busy disables it during a request.
    /// </summary>
    private bool CanPair() => Code.Trim().Length >= 6 && !Busy;

    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task PairAsync()
    {
        Busy = true;
        Error = "";
        try
        {
            // The code is sent as typed, without the trim used in CanPair.
            var (state, err) = await _main.Lock.PairAsync(Code);
            if (state is not null)
            {
                _main.Apply(state);
            }
            else
            {
                // A null state means the service refused; err is turned into display text instead
                // of throwing.
                Error = Text.PipeError(err);
            }
        }
        catch (System.Exception e) { Error = Text.ErrorMessage(e); }
        finally
        {
            Busy = false;
            // Busy has no NotifyCanExecuteChangedFor, so the command's enabled state is refreshed
            // by hand once Busy is reset.
            PairCommand.NotifyCanExecuteChanged();
        }
    }
}
