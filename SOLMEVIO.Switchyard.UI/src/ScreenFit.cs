namespace SOLMEVIO.Switchyard.UI;

/// <summary>
/// Keeps a window inside the working area of the screen it opens on (the screen of its owner, or
/// the one under the mouse), so a small or scaled screen never gets a window whose edges or
/// buttons lie off screen.
/// </summary>
internal static class ScreenFit
{
    /// <summary>
    /// Call first in the constructor: the check runs when the form loads, after the constructor has
    /// set its size and minimum size. A form larger than the working area is maximized when
    /// <paramref name="maximize"/> is true (a fixed layout that must not be squeezed); otherwise it
    /// is shrunk to the working area, its minimum size with it, and centred there.
    /// </summary>
    public static void Init(Form form, bool maximize)
    {
        form.Load += (_, _) =>
        {
            var area = (form.Owner is { } owner ? Screen.FromControl(owner) : Screen.FromPoint(Control.MousePosition)).WorkingArea;
            if (form.Width <= area.Width && form.Height <= area.Height) return;
            if (maximize)
            {
                form.WindowState = FormWindowState.Maximized;
                return;
            }
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
            form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
            // Centred by hand: the start position was applied to the old size.
            form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
        };
    }
}
