// Stands in for the WPF UI library's InfoBadge: a small rounded count.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A small pill showing <see cref="Value"/>.</summary>
public class InfoBadge : Border
{
    private readonly TextBlock _text = new() { Foreground = Brushes.White, FontSize = 11 };

    public InfoBadge()
    {
        Background = Brushes.IndianRed;
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(6, 0, 6, 0);
        Child = _text;
    }

    public string? Value
    {
        get => _text.Text;
        set => _text.Text = value;
    }
}
