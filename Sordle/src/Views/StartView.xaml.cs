/*
 * Shows a start screen whose button, or the Enter key pressed anywhere inside it, raises
 * EnterClicked for the host to act on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sordle.Views;

public partial class StartView : UserControl
{
    public StartView()
    {
        InitializeComponent();
        // Land focus on the button so pressing Enter clicks it right away.
        Loaded += (_, _) => EnterButton.Focus();
    }

    public event RoutedEventHandler? EnterClicked;

    private void EnterButton_Click(object sender, RoutedEventArgs e) =>
        EnterClicked?.Invoke(this, e);

    /// <summary>
    /// Enter is caught in the tunnelling preview phase and marked handled, so the focused button
    /// does not also act on it and EnterClicked fires once; other keys pass on to base handling.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            EnterClicked?.Invoke(this, e);
        }
        else
        {
            base.OnPreviewKeyDown(e);
        }
    }
}
