/*
 * Builds the settings screen and writes each change back to its store as the user makes it. On
 * load it draws the account status, then reads saved values into the controls while a flag stops
 * their change handlers from saving them again, and then loads the source list. Source rows are
 * rebuilt from an in-memory list, and every toggle or move renumbers that list's order before the
 * registry saves it. The remaining handlers run file dialogs for the download folder and library
 * backup, open the logs, compose a problem report and run an update check, showing each outcome in
 * a status line.
 */
using System.Diagnostics;

using Microsoft.Win32;

using Sordle.Account;
using Sordle.Api;
using Sordle.Api.Sources;
using Sordle.Core.Settings;
using Sordle.Core.Sources;
using Sordle.Diagnostics;
using Sordle.Downloads;
using Sordle.Library;
using Sordle.Updates;
using Sordle.Views.Controls;

namespace Sordle.Views.Pages;

public partial class SettingsPage : Page
{
    /// <summary>
    /// Looks up a shared brush from the application's resources.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.Resources[key];

    private readonly ISettingsStore _settings;
    private readonly SourceRegistry _registry;
    private readonly MangaDexAccountService _account;
    private readonly UpdateService _updates;
    private readonly LibraryBackup _backup;
    private readonly ContentRatings _ratings;
    /// <summary>
    /// Set while saved values are pushed into controls, or while a rating box is ticked again, so
    /// the selection and click handlers return early instead of saving those values.
    /// </summary>
    private bool _loadingValues;

    /// <summary>
    /// The configured sources, in priority order, as the registry returned them — the order and
    /// enabled flag here are exactly what gets written back.
    /// </summary>
    private List<SourceSetting> _sourceSettings = [];

    public SettingsPage(ISettingsStore settings, SourceRegistry registry, MangaDexAccountService account,
        UpdateService updates, LibraryBackup backup, ContentRatings ratings)
    {
        _settings = settings;
        _ratings = ratings;
        _registry = registry;
        _account = account;
        _updates = updates;
        _backup = backup;

        // The named elements used below, such as VersionText, only exist once the markup has been
        // initialized, so this call must come first.
        InitializeComponent();

        VersionText.Text = $"Sordle {UpdateService.Display(updates.CurrentVersion)}";

        // The constructor cannot await, so reading stored values is deferred to the Loaded event.
        Loaded += OnLoaded;
        // Dispatcher.Invoke runs the redraw on the page's own thread, so the handler works
        // whichever thread raises Changed.
        _account.Changed += (_, _) => Dispatcher.Invoke(RenderAccount);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        RenderAccount();
        await LoadValuesAsync();
        // Sources load only after the values are in place and the loading flag has been cleared.
        await LoadSourcesAsync();
    }

    private void RenderAccount()
    {
        // This runs again on every account change, so the old status line and button are removed
        // first; without this, each change would append another pair.
        AccountSection.Children.Clear();

        // Three states: not connected, connected without a username (shown as developer secrets),
        // and connected with a name.
        string status = _account.IsConnected
            ? (_account.Username is null ? "MangaDex: connected (developer secrets)" : $"MangaDex: connected as {_account.Username}")
            : "MangaDex: not connected";

        AccountSection.Children.Add(new TextBlock
        {
            Text = status,
            Foreground = Res<Brush>(_account.IsConnected ? "Brush.Success" : "Brush.Text.Secondary"),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var manage = new SpriteButton
        {
            Sprite = "manage-account",
            Label = _account.IsConnected ? "Manage account" : "Connect a MangaDex account",
            Height = 50,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // If no enclosing navigation view is found, the null-conditional makes the click do
        // nothing.
        manage.Click += (_, _) => NavigationHelper.FindNavigationView(this)?.Navigate(typeof(AccountPage));
        AccountSection.Children.Add(manage);
    }

    private async Task LoadSourcesAsync()
    {
        // The registry's settings are copied into a mutable list because toggles and moves replace
        // entries in place by index.
        _sourceSettings = (await _registry.GetSettingsAsync()).ToList();
        RenderSources();
    }

    private void RenderSources()
    {
        SourcesSection.Children.Clear();

        if (_sourceSettings.Count == 0)
        {
            // Clear removed the placeholder from the markup, so it is put back as the section's
            // only child.
            SourcesSection.Children.Add(SourcesPlaceholder);
            return;
        }

        SourcesSection.Children.Add(new TextBlock
        {
            Text = "Off until you turn one on. Enabled sites are asked, in this order, for chapters MangaDex is "
                 + "missing; MangaDex itself is always on.",
            Foreground = Res<Brush>("Brush.Text.Faint"),
            FontSize = 12.5,
            Margin = new Thickness(0, 0, 0, 10)
        });

        for (int i = 0; i < _sourceSettings.Count; i++)
        {
            int index = i; // capture per row, not the loop variable
            SourceSetting setting = _sourceSettings[i];
            // A key with no registered source still gets a row, labelled with the raw key and
            // without the browser note.
            IMangaSource? source = _registry.Get(setting.Key);

            string label = source?.DisplayName ?? setting.Key;
            if (source is not null && source.Capabilities.HasFlag(SourceCapabilities.LinkOut))
                label += "  (opens in the browser)";

            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var toggle = new CheckBox
            {
                Content = label,
                IsChecked = setting.Enabled,
                Foreground = Res<Brush>("Brush.Text.Body"),
                VerticalAlignment = VerticalAlignment.Center
            };
            toggle.Click += async (_, _) =>
            {
                // The record is replaced with a copy rather than changed in place. The captured
                // index stays valid because a toggle does not change the order, and every move
                // redraws all rows.
                _sourceSettings[index] = _sourceSettings[index] with { Enabled = toggle.IsChecked == true };
                await SaveSourcesAsync();
            };
            Grid.SetColumn(toggle, 0);
            row.Children.Add(toggle);

            // The first row cannot move up, and the last row cannot move down. The
            // guard in MoveSourceAsync enforces the same bounds.
            Button up = OrderButton("▲", index > 0, async () => await MoveSourceAsync(index, -1));
            Grid.SetColumn(up, 1);
            row.Children.Add(up);

            Button down = OrderButton("▼", index < _sourceSettings.Count - 1, async () => await MoveSourceAsync(index, 1));
            Grid.SetColumn(down, 2);
            row.Children.Add(down);

            SourcesSection.Children.Add(row);
        }
    }

    private static Button OrderButton(string glyph, bool enabled, Func<Task> action)
    {
        var button = new Button
        {
            Content = glyph,
            IsEnabled = enabled,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Res<Brush>("Brush.Text.Muted"),
            Padding = new Thickness(8, 2, 8, 2),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The row's action is awaited inside the click handler, so the swap, the save and the
        // redraw run in sequence.
        button.Click += async (_, _) => await action();
        return button;
    }

    private async Task MoveSourceAsync(int index, int delta)
    {
        int target = index + delta;
        // Example: moving row 0 up gives a target of -1 and returns; moving the last of 4 rows
        // down gives a target of 4, equal to Count, and also returns.
        if (target < 0 || target >= _sourceSettings.Count)
            return;

        (_sourceSettings[index], _sourceSettings[target]) = (_sourceSettings[target], _sourceSettings[index]);
        // Saving comes first so the renumbered Order values are stored. The redraw then rebuilds
        // the rows, so each row's captured index and its enabled arrows match the new positions.
        await SaveSourcesAsync();
        RenderSources();
    }

    /// <summary>
    /// Re-stamps the order from the current list before handing it back, so what the grid shows is
    /// always exactly what gets stored — however the list was built.
    /// </summary>
    private async Task SaveSourcesAsync()
    {
        // Example: after rows 1 and 2 of [A, B, C] are swapped, the list is [A, C, B], and this
        // loop stamps A=0, C=1, B=2.
        for (int i = 0; i < _sourceSettings.Count; i++)
            _sourceSettings[i] = _sourceSettings[i] with { Order = i };

        await _registry.SaveSettingsAsync(_sourceSettings);
    }

    private async Task LoadValuesAsync()
    {
        _loadingValues = true;
        // The finally block clears the flag even if a read throws; otherwise the mode and rating
        // handlers would stay silenced.
        try
        {
            string? root = await _settings.GetAsync(ChapterDownloader.RootSettingKey);
            // With no stored root, only the text falls back to the default path; nothing is
            // written.
            DownloadRootText.Text = root ?? DownloadPaths.DefaultRoot;

            string? defaultMode = await _settings.GetAsync(MangaReaderPage.DefaultModeSettingKey) ?? "Paged";
            // The match ignores case, so "vertical" selects index 1; a missing key or any other
            // value selects index 0.
            DefaultModeBox.SelectedIndex = string.Equals(defaultMode, "Vertical", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            IReadOnlyList<string> allowed = await _ratings.GetAllowedAsync();
            // Each box's Tag holds its rating name; a box is ticked exactly when that name is in
            // the allowed list.
            foreach (CheckBox box in RatingBoxes)
                box.IsChecked = allowed.Contains((string)box.Tag);
        }
        finally
        {
            _loadingValues = false;
        }
    }

    private async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        // The shown folder is offered as the starting point only if it exists; otherwise the
        // default root is offered.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where downloaded chapters are saved",
            InitialDirectory = Directory.Exists(DownloadRootText.Text) ? DownloadRootText.Text : DownloadPaths.DefaultRoot
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // CreateDirectory accepts an existing folder and creates a missing one. If it fails,
            // neither the stored setting nor the shown path changes.
            Directory.CreateDirectory(dialog.FolderName);
        }
        catch (Exception ex)
        {
            DownloadHint.Text = $"That folder can't be used: {ex.Message}";
            return;
        }

        // The setting is saved before the text is updated, so the text shows the folder only after
        // it has been stored.
        await _settings.SetAsync(ChapterDownloader.RootSettingKey, dialog.FolderName);
        DownloadRootText.Text = dialog.FolderName;
    }

    private async void ResetFolder_Click(object sender, RoutedEventArgs e)
    {
        // Storing null for the key clears the custom root, and the default path is shown in its
        // place.
        await _settings.SetAsync(ChapterDownloader.RootSettingKey, null);
        DownloadRootText.Text = DownloadPaths.DefaultRoot;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so there is something to open even before any chapter
            // has been saved; UseShellExecute hands the path to the shell to open.
            Directory.CreateDirectory(DownloadRootText.Text);
            Process.Start(new ProcessStartInfo(DownloadRootText.Text) { UseShellExecute = true });
        }
        catch
        {
            // The folder could not be created or opened; nothing else to do.
        }
    }

    private async void DefaultMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The item's Tag, not its position, is what gets stored.
        if (_loadingValues || DefaultModeBox.SelectedItem is not ComboBoxItem item)
            return;

        await _settings.SetAsync(MangaReaderPage.DefaultModeSettingKey, item.Tag as string);
    }

    /// <summary>
    /// The array is rebuilt on each access in a fixed order; each box's Tag is the rating string
    /// that is saved.
    /// </summary>
    private CheckBox[] RatingBoxes => [RatingSafe, RatingSuggestive, RatingErotica, RatingPornographic];

    /// <summary>
    /// Saved immediately; at least one rating always stays ticked.
    /// </summary>
    private async void Rating_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingValues)
            return;

        // Every box is read after the change, so the saved list is the whole selection, not only
        // the clicked box.
        var enabled = RatingBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        if (enabled.Count == 0)
        {
            // The box just cleared is ticked again instead of saving an empty selection.
            if (sender is CheckBox box)
            {
                // The flag is raised around the re-tick, so if setting IsChecked raises this
                // handler again, that call returns early instead of saving.
                _loadingValues = true;
                box.IsChecked = true;
                _loadingValues = false;
                return;
            }
        }

        await _ratings.SetAllowedAsync(enabled);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export your Sordle library",
            FileName = LibraryBackup.SuggestedFileName(),
            Filter = "Sordle library (*.json)|*.json",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Passing the owning window ties the dialog to it while it is open.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        SetLibraryStatus("Exporting…", ok: true);
        try
        {
            LibraryBackup.Backup backup = await _backup.ExportAsync(dialog.FileName);
            // Titles are summed across all lists; for example, lists of 3 and 5 entries report 2
            // lists with 8 titles.
            int titles = backup.Lists.Sum(l => l.Entries.Count);
            SetLibraryStatus($"Exported {backup.Lists.Count} lists with {titles} titles to {dialog.FileName}.", ok: true);
        }
        catch (Exception ex)
        {
            SetLibraryStatus($"Export failed: {ex.Message}", ok: false);
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import a Sordle library",
            Filter = "Sordle library (*.json)|*.json|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        // The button stays disabled while the import runs, and the finally block enables it again
        // whether the import succeeds or fails.
        ImportButton.IsEnabled = false;
        SetLibraryStatus("Importing…", ok: true);
        try
        {
            LibraryBackup.ImportSummary summary = await _backup.ImportAsync(dialog.FileName);
            SetLibraryStatus(
                $"Imported: {summary.ListsCreated} lists created, {summary.EntriesAdded} titles added, progress updated for {summary.ProgressUpdated}.",
                ok: true);
        }
        catch (Exception ex)
        {
            SetLibraryStatus($"Import failed: {ex.Message}", ok: false);
        }
        finally
        {
            ImportButton.IsEnabled = true;
        }
    }

    private void SetLibraryStatus(string text, bool ok)
    {
        LibraryStatus.Text = text;
        // The ok flag picks the muted brush and otherwise the danger brush. The log and report
        // handlers use this same status line.
        LibraryStatus.Foreground = Res<Brush>(ok ? "Brush.Text.Muted" : "Brush.Danger.Text");
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CrashLog.OpenFolder();
        }
        catch (Exception ex)
        {
            // A failure to open the logs is reported in the library status line, which this page
            // shares for these messages.
            SetLibraryStatus($"Could not open the logs folder: {ex.Message}", ok: false);
        }
    }

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        string version = UpdateService.Display(_updates.CurrentVersion);
        // The subject and body are escaped separately, so spaces, colons and newlines survive
        // inside the mailto query.
        string subject = Uri.EscapeDataString($"Sordle {version}: problem report");

        string body = $"What I was doing:\n\n\n" +
                      $"What happened:\n\n\n" +
                      $"---\nSordle {version} on {Environment.OSVersion}\n" +
                      $"Newest log (please attach it): {CrashLog.LastFile ?? CrashLog.Folder}\n";

        try
        {
            // mailto: works wherever a mail app is registered; otherwise the status line tells the
            // user where to write instead.
            Process.Start(new ProcessStartInfo("mailto:support@reader-help.example?subject=" + subject + "&body=" + Uri.EscapeDataString(body))
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetLibraryStatus($"No mail app answered; write to support@reader-help.example and attach the newest log. ({ex.Message})", ok: false);
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        // FindResource searches the page's own resource chain, while Res reads the application's
        // resources directly.
        UpdateStatus.Foreground = (Brush)FindResource("Brush.Text.Muted");
        UpdateStatus.Text = "Checking…";

        UpdateCheckResult result = await _updates.CheckNowAsync();
        // The button is disabled only while the check is awaited, and it is enabled again before
        // the result is shown.
        CheckUpdatesButton.IsEnabled = true;

        switch (result.Outcome)
        {
            case UpdateCheckOutcome.Available:
                // For this outcome, result.Update is treated as present; the null-forgiving
                // operator relies on that.
                UpdateStatus.Text = $"Sordle {UpdateService.Display(result.Update!.Version)} is available.";
                _updates.Dismissed = false; // they asked, so the dialog shows even for a skipped version
                var dialog = new UpdateDialog(_updates, result.Update!) { Owner = Window.GetWindow(this) };
                dialog.ShowDialog();
                break;
            case UpdateCheckOutcome.UpToDate:
                UpdateStatus.Text = $"You're up to date: Sordle {UpdateService.Display(_updates.CurrentVersion)} is the latest.";
                break;
            // Any other outcome is shown as a failure, with result.Error in the danger colour.
            default:
                UpdateStatus.Foreground = (Brush)FindResource("Brush.Danger.Text");
                UpdateStatus.Text = $"Couldn't check for updates: {result.Error}";
                break;
        }
    }
}
