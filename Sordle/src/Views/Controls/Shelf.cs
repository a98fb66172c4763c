namespace Sordle.Views.Controls;

/// <summary>A strip of cards in one row that scrolls sideways.</summary>
public class Shelf : ItemsControl
{
    public Shelf()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        ItemsPanel = new ItemsPanelTemplate(panel);

        var scroller = new FrameworkElementFactory(typeof(ScrollViewer));
        scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        // With vertical scrolling disabled, the row is held to the shelf's height and scrolls only
        // sideways.
        scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        // The ItemsPresenter hosts the horizontal ItemsPanel; without it no cards appear.
        scroller.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        Template = new ControlTemplate(typeof(ItemsControl)) { VisualTree = scroller };
    }
}
