using Wpf.Ui.Controls;

namespace Sordle.Views;

/// <summary>
/// Lets a page reach the shell's navigation without holding a reference to it.
/// </summary>
public static class NavigationHelper
{
    /// <summary>The <see cref="NavigationView"/> that encloses the element, or null when none does.</summary>
    public static NavigationView? FindNavigationView(DependencyObject element)
    {
        for (DependencyObject? current = element; current is not null;
             current = (current is Visual ? VisualTreeHelper.GetParent(current) : null)
                       ?? LogicalTreeHelper.GetParent(current))
        {
            if (current is NavigationView navigationView)
                return navigationView;
        }

        return null;
    }
}
