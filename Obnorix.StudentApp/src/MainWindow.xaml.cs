using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Obnorix.StudentApp.Services;
using Obnorix.StudentApp.ViewModels;

namespace Obnorix.StudentApp;

/// <summary>The shell: the current page, the lock screen over every display, and the tray icon.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly TrayIcon _tray;
    private readonly List<LockCoverWindow> _covers = [];
    // While locked the window is pulled back to whichever virtual desktop is current.
    private readonly DispatcherTimer _desktop = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _tray = new TrayIcon(() => { Show(); WindowState = WindowState.Normal; Activate(); });
        Application.Current.Exit += (_, _) => _tray.Dispose();
        _desktop.Tick += (_, _) => VirtualDesktops.TryMoveToCurrent(new WindowInteropHelper(this).Handle);
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.IsLocked)) ApplyLock(); };
        Loaded += (_, _) => ApplyLock();
    }

    private void ApplyLock()
    {
        foreach (var cover in _covers) cover.Close();
        _covers.Clear();
        if (_vm.IsLocked)
        {
            // The active display gets this window, every other display a cover that takes no focus.
            var monitors = DisplayLayout.Monitors();
            var active = DisplayLayout.Active(monitors);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            DisplayLayout.Fill(this, active, activate: true);
            Show();
            Activate();
            foreach (var monitor in monitors.Where(m => m != active))
            {
                var cover = new LockCoverWindow();
                DisplayLayout.Fill(cover, monitor, activate: false);
                cover.Show();
                _covers.Add(cover);
            }
            _desktop.Start();
        }
        else
        {
            _desktop.Stop();
            Topmost = false;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            Width = 1100;
            Height = 750;
            Left = (SystemParameters.WorkArea.Width - Width) / 2;
            Top = (SystemParameters.WorkArea.Height - Height) / 2;
        }
    }

    /// <summary>Never closed while locked; closed while unlocked, it hides to the tray.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        if (!_vm.IsLocked) Hide();
        base.OnClosing(e);
    }
}
