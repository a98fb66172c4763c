// Stands in for the WPF UI library's InfoBar: a coloured bar with a title and a message.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>The kind of news an <see cref="InfoBar"/> carries, which sets its colour.</summary>
public enum InfoBarSeverity
{
    Informational,
    Success,
    Error,
}

/// <summary>A bar showing <see cref="Title"/> over <see cref="Message"/>, tinted by <see cref="Severity"/>.</summary>
public class InfoBar : Border
{
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    private InfoBarSeverity _severity;

    public InfoBar()
    {
        Padding = new Thickness(12, 8, 12, 8);
        CornerRadius = new CornerRadius(6);
        Child = new StackPanel { Children = { _title, _message } };
        Severity = InfoBarSeverity.Informational;
    }

    public string? Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    public string? Message
    {
        get => _message.Text;
        set => _message.Text = value;
    }

    public InfoBarSeverity Severity
    {
        get => _severity;
        set
        {
            _severity = value;
            Background = new SolidColorBrush(value switch
            {
                InfoBarSeverity.Success => Color.FromRgb(0xDF, 0xF6, 0xDD),
                InfoBarSeverity.Error => Color.FromRgb(0xFD, 0xE7, 0xE9),
                _ => Color.FromRgb(0xE5, 0xEF, 0xFA),
            });
        }
    }
}
