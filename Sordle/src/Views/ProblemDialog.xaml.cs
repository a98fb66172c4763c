/*
 * Shows a failure's message and where its log went, then reports the choice: Continue returns
 * true, Close returns false with CloseApp set.
 */
using System.Windows;
using Sordle.Diagnostics;

namespace Sordle.Views;

public partial class ProblemDialog : Window
{
    public ProblemDialog(Exception exception, string? logFile)
    {
        InitializeComponent();
        Detail.Text = exception.Message;
        LogPath.Text = logFile is null
            ? "The log could not be written."
            : "Saved to " + logFile;
    }

    public bool CloseApp { get; private set; }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try { CrashLog.OpenFolder(); }
        catch { /* Nothing useful to show for a dialog that is already about a failure. */ }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // CloseApp tells this button apart from closing the window itself, which also ends with a
        // false result but leaves CloseApp false.
        CloseApp = true;
        DialogResult = false;
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
