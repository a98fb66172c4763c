// Stands in for the WPF UI library's NavigationView: a pane of items beside a frame that shows
// the page each item names, resolved from the service provider.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>How the pane is laid out; only the left pane is drawn.</summary>
public enum NavigationViewPaneDisplayMode
{
    Left,
}

/// <summary>
/// The menu on the left (items, footer items, a footer element) and the current page on the
/// right, inside a scroll viewer.
/// </summary>
public class NavigationView : UserControl
{
    private readonly Frame _frame = new() { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
    private readonly ContentControl _paneFooter = new();
    private readonly ScrollViewer _scroller;
    private IServiceProvider? _services;

    public NavigationView()
    {
        var menu = new ItemsControl { ItemsSource = MenuItems };
        var footer = new ItemsControl { ItemsSource = FooterMenuItems };
        var pane = new DockPanel { Width = 220, Margin = new Thickness(8) };
        DockPanel.SetDock(_paneFooter, Dock.Bottom);
        DockPanel.SetDock(footer, Dock.Bottom);
        pane.Children.Add(_paneFooter);
        pane.Children.Add(footer);
        pane.Children.Add(menu);

        _scroller = new ScrollViewer { Content = _frame };
        var root = new DockPanel();
        DockPanel.SetDock(pane, Dock.Left);
        root.Children.Add(pane);
        root.Children.Add(_scroller);
        Content = root;

        MenuItems.CollectionChanged += (_, e) => Hook(e.NewItems);
        FooterMenuItems.CollectionChanged += (_, e) => Hook(e.NewItems);
    }

    public ObservableCollection<object> MenuItems { get; } = [];

    public ObservableCollection<object> FooterMenuItems { get; } = [];

    public object? PaneFooter
    {
        get => _paneFooter.Content;
        set => _paneFooter.Content = value;
    }

    public NavigationViewPaneDisplayMode PaneDisplayMode { get; set; }

    public void SetServiceProvider(IServiceProvider services) => _services = services;

    /// <summary>
    /// Shows the page of the given type, taken from the service provider, and marks the items
    /// that name it as active.
    /// </summary>
    public bool Navigate(Type pageType, object? dataContext = null)
    {
        var page = _services?.GetService(pageType)
            ?? throw new InvalidOperationException($"No page of type {pageType.Name} is registered.");
        if (dataContext is not null && page is FrameworkElement element)
            element.DataContext = dataContext;

        // A page with a scroll viewer of its own gets a finite height so that one scrolls; the
        // others (the reader) scroll through this one.
        _scroller.VerticalScrollBarVisibility = page is DependencyObject node && HoldsScrollViewer(node)
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;
        _frame.Navigate(page);
        foreach (var item in MenuItems.Concat(FooterMenuItems).OfType<NavigationViewItem>())
            item.IsActive = item.TargetPageType == pageType;
        return true;
    }

    private static bool HoldsScrollViewer(DependencyObject node) =>
        LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()
            .Any(child => child is ScrollViewer || HoldsScrollViewer(child));

    private void Hook(System.Collections.IList? items)
    {
        foreach (var item in items?.OfType<NavigationViewItem>() ?? [])
            item.Click += (_, _) =>
            {
                if (item.TargetPageType is { } type)
                    Navigate(type);
            };
    }
}
