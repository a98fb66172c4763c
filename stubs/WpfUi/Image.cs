// Stands in for the WPF UI library's Image: an image clipped to rounded corners.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>An image whose corners are rounded by <see cref="System.Windows.Controls.Border.CornerRadius"/>.</summary>
public class Image : System.Windows.Controls.Border
{
    private readonly System.Windows.Controls.Image _image = new();

    public Image()
    {
        Child = _image;
        SizeChanged += (_, _) => Clip = new RectangleGeometry(
            new Rect(0, 0, ActualWidth, ActualHeight), CornerRadius.TopLeft, CornerRadius.TopLeft);
    }

    public ImageSource? Source
    {
        get => _image.Source;
        set => _image.Source = value;
    }

    public Stretch Stretch
    {
        get => _image.Stretch;
        set => _image.Stretch = value;
    }
}
