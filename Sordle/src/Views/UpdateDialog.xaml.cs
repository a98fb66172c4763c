using System.Windows;
using Sordle.Updates;

namespace Sordle.Views;

/// <summary>
/// Offers an available version and downloads it. Cancelling keeps the app running;
/// downloading shuts it down so the installer owns the files it replaces.
/// </summary>
public partial class UpdateDialog : Window
{
    private readonly UpdateService _updates;
    private readonly UpdateInfo _info;
    /// <summary>
    /// Non-null only while a download is in flight; Later_Click uses it to tell Cancel from "Not
    /// now".
    /// </summary>
    private CancellationTokenSource? _download;

    public UpdateDialog(UpdateService updates, UpdateInfo info)
    {
        _updates = updates;
        _info = info;
        InitializeComponent();

        Summary.Text = $"Sordle {UpdateService.Display(info.Version)} is available; you have "
            + $"{UpdateService.Display(updates.CurrentVersion)}. The installer runs after Sordle "
            + "closes and reopens it when it is done.";

        if (string.IsNullOrWhiteSpace(info.Notes))
            Notes.Visibility = Visibility.Collapsed;
        else
            Notes.Text = info.Notes.Trim();

        // Closing the window while a download runs declines the offer, as Cancel does.
        Closing += (_, _) => _download?.Cancel();
    }

    /// <summary>True once an installer is running and the app should exit.</summary>
    public bool Installing { get; private set; }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // While a download runs this button reads "Cancel" and only cancels; Install_Click's
        // cancel handler then closes the dialog.
        if (_download is { IsCancellationRequested: false })
        {
            _download.Cancel();
        }
        else
        {
            _updates.Dismissed = true;
            DialogResult = false;
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        LaterButton.Content = "Cancel";
        Progress.Value = 0;
        Progress.Visibility = Visibility.Visible;
        Status.Visibility = Visibility.Visible;
        Status.Text = "Downloading…";
        Status.Foreground = (Brush)FindResource("Brush.Text.Muted");

        _download = new CancellationTokenSource();
        try
        {
            var progress = new Progress<double>(p =>
            {
                Progress.Value = p;
                Status.Text = $"Downloading… {p:P0}";
            });

            var installer = await _updates.DownloadAsync(_info, progress, _download.Token);

            Status.Text = "Starting the installer…";
            // Set before Shutdown so whoever opened the dialog can tell an install exit from a
            // normal close.
            Installing = true;
            UpdateService.RunInstaller(installer);
            // The app must exit so the installer can replace its files.
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // A cancelled download counts as declining the offer, same as "Not now". A window
            // already closed has no result to set.
            _updates.Dismissed = true;
            if (IsVisible) DialogResult = false;
        }
        catch (Exception ex)
        {
            // Failure leaves the dialog open with Install re-enabled, so the user can retry or
            // dismiss; no installer runs, so closing now is not an install exit.
            Installing = false;
            Status.Text = ex.Message;
            Status.Foreground = (Brush)FindResource("Brush.Danger.Text");
            Progress.Visibility = Visibility.Collapsed;
            InstallButton.Content = "Try again";
            InstallButton.IsEnabled = true;
            LaterButton.Content = "Not now";
        }
        finally
        {
            // Cleared so a later Later_Click dismisses instead of cancelling a finished token
            // source.
            _download = null;
        }
    }
}
