namespace Sordle.Views.Controls;

/// <summary>
/// A page's title with a back button before it; <see cref="BackClick"/> is raised by the button.
/// </summary>
public class PageHeader : UserControl
{
    private readonly TextBlock _title = new() { FontSize = 24, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

    public PageHeader()
    {
        var back = new Button { Content = "← Back", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 12, 0) };
        back.Click += (sender, e) => BackClick?.Invoke(sender, e);
        Content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Children = { back, _title } };
    }

    public event RoutedEventHandler? BackClick;

    public string? Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }
}
