// Stands in for the WPF UI library's NavigationViewItem: a pane button naming a page type,
// with an optional badge and an active state.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>A pane entry; clicking it makes its NavigationView show <see cref="TargetPageType"/>.</summary>
public class NavigationViewItem : Button
{
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(NavigationViewItem),
        new PropertyMetadata(false, (d, e) =>
            ((NavigationViewItem)d).FontWeight = (bool)e.NewValue ? FontWeights.Bold : FontWeights.Normal));

    public NavigationViewItem()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Margin = new Thickness(0, 0, 0, 4);
    }

    public Type? TargetPageType { get; set; }

    public InfoBadge? InfoBadge { get; set; }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    /// <summary>Puts the badge, when there is one, at the right of the item's content.</summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        if (InfoBadge is null)
            return;

        var row = new DockPanel();
        DockPanel.SetDock(InfoBadge, Dock.Right);
        row.Children.Add(InfoBadge);
        row.Children.Add(new ContentPresenter { Content = Content });
        Content = row;
    }
}
