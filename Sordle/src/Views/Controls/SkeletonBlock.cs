namespace Sordle.Views.Controls;

/// <summary>
/// A grey block standing in for content that is still loading; a cover tile unless sized.
/// </summary>
public class SkeletonBlock : Border
{
    public SkeletonBlock()
    {
        Width = 150;
        Height = 210;
        Radius = 10;
        Background = new SolidColorBrush(Color.FromArgb(0x22, 0x80, 0x80, 0x80));
    }

    public double Radius
    {
        get => CornerRadius.TopLeft;
        set => CornerRadius = new CornerRadius(value);
    }
}
