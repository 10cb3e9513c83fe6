/*
 * Draws a themed, wrapping strip of tabs for a hidden TabControl, which holds the page list and
 * the selected index; this control only reads them and writes SelectedIndex on click or arrow
 * keys. Relayout measures every page into _items, which holds row-wrapped tab rectangles and
 * optional badge rectangles. OnPaint and HitTest work only from _items, so any change to pages,
 * page text, badges, font, DPI or width must go through Relayout first. The constructor wires page
 * add, remove, text and selection events so the strip follows the tab control.
 */
using System.Drawing.Drawing2D;
using SOLMEVIO.Switchyard.UI.Native;
using SOLMEVIO.Switchyard.UI.Theming;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>
/// A borderless tab strip drawn with the built theme palette. WinForms' own <see
/// cref="TabControl"/> cannot be themed (its header is native), so it goes unused — a hidden tab
/// control owns the page list and selection, and this control keeps that one-and-only control
/// authoritative. Right-to-left and vertical arrangements intentionally collapse to a horizontal
/// strip here.
/// </summary>
internal sealed class TabStrip : Control, IThemed
{
    /// <summary>
    /// Sole source of pages and selection; an item's Index is its position among TabPages, not
    /// counting a page being removed.
    /// </summary>
    private readonly TabControl _tabs;
    /// <summary>
    /// Built lazily from Font; OnFontChanged disposes and nulls both so they are rebuilt at the new
    /// size.
    /// </summary>
    private Font? _bold;
    private Font? _small;
    /// <summary>
    /// Starts empty so badge lookups work before SetBadges is called.
    /// </summary>
    private IReadOnlyDictionary<string, TabBadge> _badges = new Dictionary<string, TabBadge>();
    private readonly List<Item> _items = new();
    /// <summary>
    /// Item under the mouse, or -1 for none; a hovered tab's text is drawn in full ink instead of
    /// muted.
    /// </summary>
    private int _hover = -1;

    public TabStrip(TabControl tabs)
    {
        _tabs = tabs;
        // UserPaint with double buffering lets OnPaint draw the whole strip without flicker;
        // Selectable and TabStop let it take focus for the arrow keys.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        TabStop = true;
        Dock = DockStyle.Top;
        AccessibleRole = AccessibleRole.PageTabList;
        AccessibleName = "Tabs";
        // Every width is measured in bold, so selecting a tab, which only turns its text bold,
        // needs a repaint and not a relayout.
        _tabs.SelectedIndexChanged += (_, _) => Invalidate();
        _tabs.ControlAdded += (_, e) =>
        {
            if (e.Control is TabPage page)
            {
                page.TextChanged += (_, _) => Relayout();
            }
            Relayout();
        };
        // A removed page may still be listed while the event runs, so the relayout skips it.
        _tabs.ControlRemoved += (_, e) => Relayout(e.Control);
        // ControlAdded fires only for later pages, so pages already present get their text handler
        // here.
        foreach (TabPage page in _tabs.TabPages)
        {
            page.TextChanged += (_, _) => Relayout();
        }
        Relayout();
    }

    /// <summary>Pixels per device-independent pixel at this window's scale.</summary>
    private float S => Dpi.Scale;

    /// <summary>
    /// Scaled to the display, e.g. at a scale of 1.5 this is 18 pixels.
    /// </summary>
    private int PadX => (int)Math.Round(12 * S);

    private int PadY => (int)Math.Round(7 * S);

    /// <summary>
    /// Used both to measure every tab and to draw the selected one, so a tab keeps its width when
    /// selected.
    /// </summary>
    private Font Bold => _bold ??= new Font(Font, FontStyle.Bold);

    private Font Small => _small ??= DrawKit.Smaller(Font, 0.85f);

    /// <summary>Provide the badge each page may show, keyed by the page's string <see cref="Control.Tag"/>.</summary>
    public void SetBadges(IReadOnlyDictionary<string, TabBadge> badges)
    {
        // Badges change tab widths, so the rows must be measured again.
        _badges = badges;
        Relayout();
    }

    /// <summary>The badge <paramref name="key"/> currently shows, or <c>null</c>.</summary>
    public TabBadge? BadgeFor(string key) => _badges.GetValueOrDefault(key);

    public void ApplyTheme(ThemePalette p)
    {
        BackColor = p.Bg;
        ForeColor = p.Ink;
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // Both fonts were derived from the old Font and would otherwise keep its size.
        _bold?.Dispose();
        _small?.Dispose();
        _bold = _small = null;
        base.OnFontChanged(e);
        Relayout();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        Relayout();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bold?.Dispose();
            _small?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Measure the pages and wrap them onto rows that fit the control's width.</summary>
    private void Relayout(Control? removed = null)
    {
        // Rebuilt from scratch on every call, so items never outlive their pages.
        _items.Clear();
        // Kept at least 1; with zero width every tab after the first wraps onto its own row.
        var width = Math.Max(Width, 1);
        var rowHeight = Font.Height + PadY * 2;
        var x = 0;
        var row = 0;
        var gap = (int)Math.Round(6 * S);
        foreach (TabPage page in _tabs.TabPages)
        {
            if (page == removed) continue;
            // A page shows a badge only when its Tag is a string found in the badge map.
            var badge = page.Tag is string key && _badges.TryGetValue(key, out var b) ? b : null;
            var textW = DrawKit.Measure(page.Text, Bold).Width;
            var badgeSize = badge is null ? Size.Empty : DrawKit.PillSize(badge.Text, Small, (int)Math.Round(5 * S), (int)Math.Round(S));
            // E.g. at scale 1: 12 padding + 60 text + 6 gap + 20 badge + 12 padding = 110 pixels.
            var w = PadX + textW + (badge is null ? 0 : gap + badgeSize.Width) + PadX;
            // The x > 0 test keeps a tab wider than the strip on the current row instead of
            // leaving an empty row before it.
            if (x > 0 && x + w > width)
            {
                row++;
                x = 0;
            }
            var rect = new Rectangle(x, row * rowHeight, w, rowHeight);
            // Badge sits flush against the right padding and is centred vertically in the row.
            var badgeRect = badge is null ? Rectangle.Empty : new Rectangle(rect.Right - PadX - badgeSize.Width, rect.Top + (rowHeight - badgeSize.Height) / 2, badgeSize.Width, badgeSize.Height);
            _items.Add(new Item(_items.Count, rect, page.Text, badge, badgeRect));
            x += w;
        }
        // One extra pixel holds the bottom rule, e.g. two rows of 30 give a height of 61.
        var height = (row + 1) * rowHeight + 1;
        // Setting Height raises OnResize, which calls Relayout again; that pass finds the same
        // height and stops.
        if (Height != height)
        {
            Height = height;
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var p = ThemeManager.Palette;
        g.Clear(p.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var rule = new Pen(p.Line);
        // Top of the last row; only tabs on that row touch the bottom rule.
        var activeTop = _items.Count == 0 ? 0 : _items.Max(i => i.Rect.Top);
        g.DrawLine(rule, 0, Height - 1, Width, Height - 1);
        var radius = 6 * S;
        foreach (var item in _items)
        {
            var selected = item.Index == _tabs.SelectedIndex;
            if (selected)
            {
                // One pixel narrower so the outline's right edge falls inside the tab's rectangle.
                using var path = DrawKit.TopRound(new RectangleF(item.Rect.X, item.Rect.Y, item.Rect.Width - 1, item.Rect.Height), radius);
                using var fill = new SolidBrush(p.Panel);
                g.FillPath(fill, path);
                g.DrawPath(rule, path);
                using var cover = new Pen(p.Panel);
                // Painting over the rule under a selected bottom-row tab opens it into the panel
                // below.
                if (item.Rect.Top == activeTop)
                {
                    g.DrawLine(cover, item.Rect.X + 1, Height - 1, item.Rect.Right - 2, Height - 1);
                }
            }
            // Text is kept clear of the padding and of the badge plus its gap so the two never
            // overlap.
            var textRect = new Rectangle(
                item.Rect.X + PadX,
                item.Rect.Y,
                item.Rect.Width - PadX * 2 - (item.Badge is null ? 0 : item.BadgeRect.Width + (int)Math.Round(6 * S)),
                item.Rect.Height);
            // NoPrefix draws an '&' in a page title as written rather than as a mnemonic
            // underline.
            TextRenderer.DrawText(g, item.Text, selected ? Bold : Font, textRect, selected || item.Index == _hover ? p.Ink : p.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (item.Badge is { } badge)
            {
                var (ink, paper) = DrawKit.PillColors(badge.Tone, p);
                // Normal-tone badges are outlined in the line colour, other tones in their own ink
                // colour.
                DrawKit.Pill(g, item.BadgeRect, badge.Text, Small, ink, paper, badge.Tone == BadgeTone.Normal ? p.Line : ink);
            }
            // The focus rectangle appears only when the control has focus and Windows is showing
            // keyboard cues.
            if (selected && Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(item.Rect, -2, -2), p.Ink, p.Panel);
            }
        }
    }

    /// <summary>
    /// Returns -1 for points outside every tab, including the empty space after the last one on a
    /// row.
    /// </summary>
    private int HitTest(Point pt) => _items.FirstOrDefault(i => i.Rect.Contains(pt))?.Index ?? -1;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken for any button so the arrow keys work right after a click.
        Focus();
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        var hit = HitTest(e.Location);
        if (hit >= 0)
        {
            _tabs.SelectedIndex = hit;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = HitTest(e.Location);
        // Skips the repaint when the mouse stays over the same tab or gap.
        if (hit == _hover)
        {
            return;
        }
        _hover = hit;
        Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover >= 0)
        {
            _hover = -1;
            Invalidate();
        }
    }

    /// <summary>
    /// Without this, focus navigation would consume these keys before OnKeyDown sees them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        return key is Keys.Left or Keys.Right or Keys.Home or Keys.End || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var count = _tabs.TabCount;
        if (count == 0)
        {
            return;
        }
        var current = _tabs.SelectedIndex;
        // Clamped at both ends; with no selection (-1), Left gives max(0, -2) = 0 and Right gives
        // min(count - 1, 0) = 0, so either selects the first tab.
        var next = e.KeyCode switch
        {
            Keys.Left => Math.Max(0, current - 1),
            Keys.Right => Math.Min(count - 1, current + 1),
            Keys.Home => 0,
            Keys.End => count - 1,
            _ => current
        };
        // The key is marked handled only when the selection actually moved.
        if (next != current)
        {
            _tabs.SelectedIndex = next;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Focus changes add or remove the focus rectangle, so the strip repaints.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    /// <summary>
    /// One laid-out tab, kept by OnPaint and HitTest until the next Relayout.
    /// </summary>
    private sealed record Item(int Index, Rectangle Rect, string Text, TabBadge? Badge, Rectangle BadgeRect);
}
