/*
 * Lets the user connect a MangaDex account, disconnect it, import followed titles and run a full
 * read-progress sync, reporting in a status bar and a work-text line. Refresh rebuilds the status
 * bar and button states from the account service, on load and on each account Changed event. Long
 * actions go through RunBusyAsync, which uses the shared _busy flag to allow one at a time and
 * turns any exception into an error in the status bar.
 */
using System.Windows;
using Sordle.Account;
using Sordle.Api.MangaDex;

namespace Sordle.Views.Pages;

/// <summary>
/// Connection to MangaDex: credentials, import and two-way sync.
/// </summary>
public partial class AccountPage : Page
{
    private readonly MangaDexAccountService _account;
    private readonly MangaDexSyncService _sync;
    /// <summary>
    /// True while a RunBusyAsync action runs; it blocks a second action and keeps Refresh from
    /// enabling the sync card.
    /// </summary>
    private bool _busy;

    public AccountPage(MangaDexAccountService account, MangaDexSyncService sync)
    {
        _account = account;
        _sync = sync;
        InitializeComponent();

        Loaded += (_, _) => Refresh();
        // Dispatcher.Invoke runs Refresh synchronously on this page's UI thread, whichever thread
        // raises Changed.
        _account.Changed += (_, _) => Dispatcher.Invoke(Refresh);
    }

    private void Refresh()
    {
        var connected = _account.IsConnected;

        if (connected)
        {
            StatusBar.Severity = Wpf.Ui.Controls.InfoBarSeverity.Success;
            StatusBar.Title = _account.Username is { } user ? "Connected as " + user : "Connected";
            StatusBar.Message = _account.Username is null
                ? "Credentials come from the developer configuration (user secrets), so Disconnect only lasts until the next start. Connect below to use a different account."
                : "Read progress you set in Sordle is sent to MangaDex automatically.";
        }
        else
        {
            StatusBar.Severity = Wpf.Ui.Controls.InfoBarSeverity.Informational;
            StatusBar.Title = "Not connected";
            StatusBar.Message = "Connect to import your follows and keep read progress in sync.";
        }

        DisconnectButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        ConnectButton.Content = connected ? "Reconnect" : "Connect";
        SyncCard.IsEnabled = connected && !_busy;

        // Show the last background problem while connected.
        if (_sync.LastError is { } problem && connected)
        {
            // WorkText is left untouched when there is no problem, so the last action's result
            // stays visible.
            WorkText.Text = "Last sync problem: " + problem;
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Only the password is not trimmed, so surrounding spaces stay part of it; null text
        // becomes empty and fails the check below before any call is made.
        var clientId = ClientIdBox.Text?.Trim() ?? "";
        var clientSecret = ClientSecretBox.Password?.Trim() ?? "";
        var username = UsernameBox.Text?.Trim() ?? "";
        var password = PasswordField.Password ?? "";

        if (clientId.Length == 0 || clientSecret.Length == 0 ||
            username.Length == 0 || password.Length == 0)
        {
            ShowError("All four fields are needed: client id, client secret, username and password.");
            return;
        }

        await RunBusyAsync(async () =>
        {
            var name = await _account.ConnectAsync(new MangaDexCredentials(
                clientId, clientSecret, username, password));

            // Don't leave the password sitting in memory any longer than needed.
            ClientSecretBox.Password = string.Empty;
            PasswordField.Password = string.Empty;

            WorkText.Text = "Connected as " + name + ".";
        });
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        _account.Disconnect();
        WorkText.Text = "Disconnected. Nothing is sent to MangaDex any more.";
        Refresh();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            // Progress is created on the UI thread, so its callback runs there and can set
            // WorkText directly.
            var progress = new Progress<ImportProgress>(p =>
                WorkText.Text = $"Importing follows… {p.Seen} of {p.Total} "
                    + $"(added {p.Added}, already on a list {p.Skipped})");

            var result = await _sync.ImportFollowsAsync(progress);

            // For example, Added 3, Skipped 2 and Unmapped 1 give "Import done: added 3, skipped 2
            // already on a list, 1 had no matching list."; with Unmapped 0 the text ends at "on a
            // list.".
            WorkText.Text = $"Import done: added {result.Added}, skipped {result.Skipped} already "
                + $"on a list{(result.Unmapped > 0 ? $", {result.Unmapped} had no matching list." : ".")}";
        });
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            var progress = new Progress<int>(n => WorkText.Text = $"Checking read markers… {n} titles");
            var result = await _sync.SyncAllAsync(progress);

            WorkText.Text = $"Checked {result.TitlesChecked} titles; moved {result.TitlesAdvanced} "
                + "forward from MangaDex. Titles you are ahead on are being sent to MangaDex now.";
        });
    }

    private async Task RunBusyAsync(Func<Task> work)
    {
        // A click while another action runs is dropped, not queued.
        if (_busy) return;
        _busy = true;
        WorkProgress.Visibility = Visibility.Visible;
        ConnectButton.IsEnabled = false;
        SyncCard.IsEnabled = false;

        try
        {
            await work();
            // Refresh runs while _busy is still true, so it leaves the sync card disabled; the
            // finally block then re-enables it from the current connection state.
            Refresh();
        }
        catch (Exception ex)
        {
            // The error stays in the status bar until the next Refresh rebuilds it.
            ShowError(ex.Message);
        }
        finally
        {
            _busy = false;
            WorkProgress.Visibility = Visibility.Collapsed;
            ConnectButton.IsEnabled = true;
            SyncCard.IsEnabled = _account.IsConnected;
        }
    }

    private void ShowError(string message)
    {
        StatusBar.Severity = Wpf.Ui.Controls.InfoBarSeverity.Error;
        StatusBar.Title = "That did not work";
        StatusBar.Message = message;
    }

    /// <summary>
    /// With no navigation view found, the null-conditional call makes Back do nothing.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) =>
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(SettingsPage));
}
