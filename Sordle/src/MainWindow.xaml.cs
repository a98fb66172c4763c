using Sordle.Views;

namespace Sordle;

/// <summary>
/// The one window: the start screen first, then the app's shell once the user enters.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(IServiceProvider services)
    {
        InitializeComponent();
        var start = new StartView();
        start.EnterClicked += (_, _) => Content = new MainShellView(services);
        Content = start;
    }
}
