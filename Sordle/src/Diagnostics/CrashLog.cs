using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Sordle.Updates;
using Sordle.Views;

namespace Sordle.Diagnostics;

/// <summary>
/// Last-resort net for the WPF app: anything that reaches <see cref="Application"/> without a
/// try/catch lands here, gets written to disk with the version, and is shown as a dialog with
/// what the user can do next. The window keeps running wherever the exception allows it.
/// Install before the first window exists.
/// </summary>
internal static class CrashLog
{
    /// <summary>How many daily log files are kept.</summary>
    private const int KeepDays = 14;

    /// <summary>One "here is what happened" per burst; a dispatcher exception can arrive in several waves.</summary>
    private static bool _dialogUp;

    /// <summary>Where this session's exceptions are written; surfaced in the dialog.</summary>
    public static string? LastFile { get; private set; }

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sordle", "logs");

    public static void Install(Application app)
    {
        app.DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTask;
    }

    /// <summary>Used elsewhere for caught-on-purpose failures, so the same file has everything.</summary>
    public static void Write(string origin, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Local date, so a file holds one calendar day of the user's clock.
            var file = Path.Combine(Folder, $"sordle-{DateTime.Now:yyyy-MM-dd}.log");
            var version = UpdateService.Display(typeof(CrashLog).Assembly.GetName().Version ?? new Version(0, 0, 0));
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Sordle {version} on {Environment.OSVersion} | {origin}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}";

            File.AppendAllText(file, entry, Encoding.UTF8);
            LastFile = file;
            // Pruning failures are swallowed by the catch below, like any other logging failure.
            Prune();
        }
        catch { }
    }

    public static void OpenFolder()
    {
        Directory.CreateDirectory(Folder);
        Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
    }

    private static void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Write("UI thread", e.Exception);
        // Marked handled before the dialog, so a failure while showing it still leaves the app
        // running.
        e.Handled = true; // keep the window alive whenever the framework is willing

        // A second exception raised while the dialog is open is only logged, not shown again.
        if (_dialogUp) return;
        _dialogUp = true;
        try
        {
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow;
            var dialog = new ProblemDialog(e.Exception, LastFile);
            // An owner that is not loaded cannot own a dialog, so it is shown without one.
            if (owner is not null && owner.IsLoaded) dialog.Owner = owner;
            dialog.ShowDialog();
            if (dialog.CloseApp) Application.Current?.Shutdown(1);
        }
        catch
        {
            // If the dialog itself fails, a plain message box still tells the user where the log
            // is.
            MessageBox.Show($"Sordle ran into a problem:\n\n{e.Exception.Message}\n\nA log was saved to:\n{LastFile ?? Folder}",
                "Sordle", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _dialogUp = false; }
    }

    private static void OnDomainException(object sender, UnhandledExceptionEventArgs e)
    {
        // Not every object that arrives is an Exception; keep a reason even when it isn't.
        var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown");
        Write(e.IsTerminating ? "background thread (fatal)" : "background thread", ex);

        // Terminating means the CLR is closing the process. Without this, the last words live
        // only in a log most people never see.
        if (e.IsTerminating)
        {
            try
            {
                MessageBox.Show($"Sordle has to close because of a problem:\n\n{ex.Message}\n\nA log was saved to:\n{LastFile ?? Folder}",
                    "Sordle", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }

    private static void OnUnobservedTask(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Write("background task", e.Exception);
        // Without this, an unobserved task exception could be rethrown later when the task is
        // collected.
        e.SetObserved(); // stop it from taking down whoever collects the task later
    }

    private static void Prune()
    {
        var directory = new DirectoryInfo(Folder);
        // Names hold yyyy-MM-dd dates, so sorting by name is sorting by day; the newest 14 stay.
        foreach (var file in directory.GetFiles("sordle-*.log").OrderByDescending(f => f.Name).Skip(KeepDays))
        {
            file.Delete();
        }
    }
}
