// Stands in for the WPF UI library's TextBox: a text box with a placeholder hint.
namespace Wpf.Ui.Controls;

/// <summary>A text box whose <see cref="PlaceholderText"/> is shown as its tooltip.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public string? PlaceholderText
    {
        get => ToolTip as string;
        set => ToolTip = value;
    }
}
