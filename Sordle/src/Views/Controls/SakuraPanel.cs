namespace Sordle.Views.Controls;

/// <summary>A rounded surface that holds one section of a page.</summary>
public class SakuraPanel : Border
{
    public SakuraPanel()
    {
        Padding = new Thickness(20);
        CornerRadius = new CornerRadius(16);
        SetResourceReference(BackgroundProperty, "Brush.Surface");
    }
}
