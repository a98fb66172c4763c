using System.IO;
using System.Text.Json;
using System.Windows;

namespace Sordle;

/// <summary>
/// Remembers the main window's size and position between launches, so the app opens where it was
/// left rather than snapping back to the designed size in the centre of the screen.
///
/// Stored as JSON under %APPDATA%\Sordle. The saved rectangle is checked against the current
/// virtual screen on the way back in: a window left on a monitor that is since unplugged would
/// otherwise reopen somewhere where it cannot be dragged from, which is indistinguishable from
/// the app having failed to start.
/// </summary>
internal static class WindowPlacement
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sordle", "window.json");

    private sealed record Saved(double Left, double Top, double Width, double Height, bool Maximized);

    /// <summary>
    /// Restores the last session's placement, or picks a sensible one on first run.
    /// Must be called before the window is shown.
    /// </summary>
    public static void Apply(Window window)
    {
        Saved? saved = null;
        try
        {
            if (File.Exists(FilePath))
                saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
        }
        catch
        {
            saved = null; // a damaged file should not stop the window opening
        }

        // The virtual screen spans every attached monitor, so a placement on any current display
        // passes, and one on a monitor that is no longer attached fails.
        Rect screen = new(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);

        // Negative saved sizes are clamped to zero here, so they fail the minimum-size check
        // instead of forming an invalid Rect.
        if (saved is not null &&
            IsUsable(new Rect(saved.Left, saved.Top,
                Math.Max(saved.Width, 0), Math.Max(saved.Height, 0)), screen))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = saved.Left;
            window.Top = saved.Top;
            // Capped to the virtual screen so a window saved on a larger layout cannot open wider
            // or taller than every monitor together.
            window.Width = Math.Min(saved.Width, screen.Width);
            window.Height = Math.Min(saved.Height, screen.Height);

            // The normal bounds are applied first, so un-maximising later returns to the saved
            // rectangle rather than the designed size.
            if (saved.Maximized)
                window.WindowState = WindowState.Maximized;
            return;
        }

        // First run, or nothing usable saved: use the designed size, but never more than most of
        // the working area, and start maximised only when the design does not fit.
        var (width, height, maximize) = FirstRunSize(
            window.Width, window.Height, window.MinWidth, window.MinHeight,
            SystemParameters.WorkArea);
        window.Width = width;
        window.Height = height;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (maximize)
            window.WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Failures are swallowed, so closing the app never fails because of this file.
    /// </summary>
    public static void Save(Window window)
    {
        try
        {
            // RestoreBounds is the rectangle the window has when not maximised, which is what we
            // want to come back to. Using Left/Top while maximised would save the screen's rect.
            Rect r = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.Width, window.Height)
                : window.RestoreBounds;

            // Minimised is stored as not maximised, so the next launch opens at the restore bounds
            // in the normal state.
            var saved = new Saved(r.Left, r.Top, r.Width, r.Height,
                window.WindowState == WindowState.Maximized);

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(saved));
        }
        catch
        {
            // Not worth a dialog on close, and a lost layout is a cosmetic problem only.
        }
    }

    /// <summary>
    /// The size to use with no saved placement: the designed size, capped to 92 % of the working
    /// area, and asking for maximising when the working area is too small to hold the design.
    /// </summary>
    internal static (double Width, double Height, bool Maximize) FirstRunSize(
        double designedWidth, double designedHeight,
        double minWidth, double minHeight, Rect work)
    {
        // Fit is judged on the uncapped design, so a design that fits exactly still opens normal
        // even though it is shrunk to 92 %.
        bool fits = designedWidth <= work.Width && designedHeight <= work.Height;

        // The minimum wins over the cap: with a 1000px work area and MinWidth 960, 92 % gives 920
        // but the window opens at 960.
        double width = Math.Max(minWidth, Math.Min(designedWidth, Math.Floor(work.Width * 0.92)));
        double height = Math.Max(minHeight, Math.Min(designedHeight, Math.Floor(work.Height * 0.92)));

        // maximize: still opens at ~92 %, but WindowState.Maximized means Alt+Tab, the taskbar
        // and snapping behave as the user expects rather than leaving a window floating there.
        return (width, height, !fits);
    }

    /// <summary>
    /// A saved placement is only trusted if a meaningful part of the window would be visible.
    /// 120px horizontally and the top 80px vertically are the grab areas; a window with neither
    /// visible is technically on-screen but cannot be moved, which looks like a crash.
    /// </summary>
    internal static bool IsUsable(Rect saved, Rect virtualScreen)
    {
        const double minVisibleWidth = 120;
        const double grabBand = 80;

        // A saved size under 400x300 is rejected outright, since it is likely a degenerate
        // placement rather than a real layout.
        if (saved.Width < 400 || saved.Height < 300)
            return false;

        // At least 120px must overlap horizontally: a window at Left = screen.Right - 100 fails
        // even though 100px would show.
        bool xVisible =
            saved.Left + minVisibleWidth < virtualScreen.Right &&
            saved.Right - minVisibleWidth > virtualScreen.Left;
        // The top edge must sit between 80px above the screen top and 40px above its bottom,
        // keeping part of the title bar reachable.
        bool yVisible =
            saved.Top + 40 < virtualScreen.Bottom &&
            saved.Top + grabBand > virtualScreen.Top;

        return xVisible && yVisible;
    }
}
