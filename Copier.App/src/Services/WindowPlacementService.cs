using System.Windows;
using System.Windows.Media;

namespace Copier.App.Services;

/// <summary>
/// Places the island on the work area of the monitor under the mouse cursor: next to the cursor
/// (<see cref="IslandPositionMode.FollowCursor"/>) or as a bar at the top centre
/// (<see cref="IslandPositionMode.TopCenter"/>).
/// </summary>
public sealed class WindowPlacementService
{
    private const double Margin = 8;
    private const double FollowHeight = 520;
    private const double TopMorphHeight = 260;

    public IslandPositionMode Mode { get; set; } = IslandPositionMode.FollowCursor;

    public int TopMorphWidthPercent { get; set; } = AppSettings.DefaultTopMorphWidthPercent;

    public void Place(Window window)
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        var screen = System.Windows.Forms.Screen.FromPoint(cursor);
        var scale = VisualTreeHelper.GetDpi(window);
        var area = new Rect(
            screen.WorkingArea.Left / scale.DpiScaleX,
            screen.WorkingArea.Top / scale.DpiScaleY,
            screen.WorkingArea.Width / scale.DpiScaleX,
            screen.WorkingArea.Height / scale.DpiScaleY);
        var cursorX = cursor.X / scale.DpiScaleX;
        var cursorY = cursor.Y / scale.DpiScaleY;

        if (Mode == IslandPositionMode.TopCenter)
        {
            var percent = Math.Clamp(TopMorphWidthPercent, AppSettings.MinTopMorphWidthPercent, 100);
            window.Width = Fit((area.Width - 2 * Margin) * percent / 100.0, window.MinWidth, Math.Min(window.MaxWidth, area.Width - 2 * Margin));
            window.Height = Math.Min(TopMorphHeight, area.Height - 2 * Margin);
            window.Left = area.Left + (area.Width - window.Width) / 2;
            window.Top = area.Top + Margin;
            return;
        }

        var width = double.IsNaN(window.Width) ? window.MinWidth : window.Width;
        window.Width = Fit(width, window.MinWidth, Math.Min(window.MaxWidth, area.Width - 2 * Margin));
        window.Height = Math.Min(FollowHeight, area.Height - 2 * Margin);
        // Below and to the right of the cursor, kept inside the work area.
        window.Left = Fit(cursorX + Margin, area.Left + Margin, area.Right - Margin - window.Width);
        window.Top = Fit(cursorY + Margin, area.Top + Margin, area.Bottom - Margin - window.Height);
    }

    /// <summary>Sets the width limits, and the width itself when one is given.</summary>
    public static void ApplyWidthConstraints(Window window, double minWidth, double maxWidth, double? width = null)
    {
        window.MinWidth = minWidth;
        window.MaxWidth = maxWidth;
        if (width is { } w)
            window.Width = Fit(w, minWidth, maxWidth);
    }

    private static double Fit(double value, double min, double max) => Math.Max(min, Math.Min(value, max));
}
