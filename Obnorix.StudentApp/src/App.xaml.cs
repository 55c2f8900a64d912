/*
 * Enforces one instance per session with a named mutex, then builds a generic host of singleton
 * services, shows the resolved main window and awaits the view model's start. Unhandled dispatcher
 * exceptions are appended to a log under local app data and marked handled; exit disposes the
 * host, then the mutex.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Obnorix.StudentApp.Services;
using Obnorix.StudentApp.ViewModels;

namespace Obnorix.StudentApp;

public partial class App : Application
{
    Mutex? _single;
    IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Taking initial ownership under a session-local name means a second launch in the same
        // session sees created as false and shuts down before any services are built.
        _single = new Mutex(true, "Local\\MiveVia.StudentApp", out var created);
        if (!created)
        {
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnUnhandled;
        base.OnStartup(e);

        _host = Host.CreateDefaultBuilder()
            .ConfigureServices(s =>
            {
                s.AddSingleton<LockClient>();
                s.AddSingleton<AppSession>();
                s.AddSingleton<MainViewModel>();
                s.AddSingleton<MainWindow>();
            })
            .Build();

        var w = _host.Services.GetRequiredService<MainWindow>();
        MainWindow = w;
        w.Show();
        await _host.Services.GetRequiredService<MainViewModel>().StartAsync();
    }

    static void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MiveVia");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "studentapp.log"), $"{DateTimeOffset.Now:O} {e.Exception}\n");
        }
        catch (IOException) { }
        // Set even when writing the log fails, so the app keeps running after the exception.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _host?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }
}
