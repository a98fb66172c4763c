using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Sordle.Services;
using Sordle.Views.Pages;
using Wpf.Ui.Controls;

namespace Sordle.Views;

public partial class MainShellView : UserControl
{
    private readonly NewChapterTracker _newChapters;

    public MainShellView(IServiceProvider services)
    {
        InitializeComponent();
        RootNavigation.SetServiceProvider(services);

        RootNavigation.Loaded += OnNavigationLoaded;

        // Mirror the settings item's active state onto the footer button's Tag, so its style can
        // show it as the current page.
        DependencyPropertyDescriptor
            .FromProperty(NavigationViewItem.IsActiveProperty, typeof(NavigationViewItem))
            .AddValueChanged(SettingsItem, (_, _) =>
                SettingsButton.Tag = SettingsItem.IsActive ? "active" : null);

        // Resolved after InitializeComponent so the handler below can reach the badge element.
        _newChapters = services.GetRequiredService<NewChapterTracker>();
        // The tracker raises Changed off-thread; the badge is a UI property.
        _newChapters.Changed += () => Dispatcher.BeginInvoke(new Action(UpdateBadge));
    }

    private void OnNavigationLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is re-added to a visual tree; unhooking keeps
        // navigation to the library a one-time step.
        RootNavigation.Loaded -= OnNavigationLoaded;
        // Always open on the library.
        RootNavigation.Navigate(typeof(MangaPage));
        UpdateBadge();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) =>
        RootNavigation.Navigate(typeof(SettingsPage));

    private void UpdateBadge()
    {
        var count = _newChapters.Count;
        ListsBadge.Value = count.ToString();
        // A count of zero collapses the badge instead of showing "0".
        ListsBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
