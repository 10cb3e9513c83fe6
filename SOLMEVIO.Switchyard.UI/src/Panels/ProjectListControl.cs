/*
 * Owner-drawn scrolling list that flattens groups into header rows and project rows and paints
 * only the rows in view. No positions are cached: RowTop, RowAt and OnPaint each sum row heights
 * from the top, so layout follows font and DPI changes once UpdateScroll resets the scroll extent.
 * Clicks and keys never change the highlight directly; they only raise ProjectPicked, and the
 * highlight moves when Selected is set. That setter scrolls the row into view and repaints. Hover
 * is a row index that is cleared whenever the groups are replaced.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using SOLMEVIO.Switchyard.UI.Theming;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>
/// The project list: one flow of ids, broken by faint headers. A click picks an id; the arrows, Page Up/Down and Home/End
/// move through them, and a tooltip shows what each id's badges counted.
/// One owner-drawn control rather than thirty: the list scrolls, the rows are measured on the fly, and the palette
/// change repaints it — three things a table of labels would have to rebuild by hand.
/// </summary>
internal sealed class ProjectListControl : ScrollableControl, IThemed
{
    /// <summary>DPI scale relative to 96.</summary>
    private float S { get { return Native.Dpi.Scale; } }

    /// <summary>Raised when an id is clicked or reached with the keyboard.</summary>
    public event Action<string>? ProjectPicked;

    /// <summary>
    /// Compared ignoring case everywhere. It may name an id not in the list, in which case nothing
    /// is highlighted.
    /// </summary>
    private string? _selected;

    public ProjectListControl()
    {
        // Selectable lets the control take focus, which keyboard navigation needs. UserPaint with
        // double buffering means OnPaint draws everything without flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        AutoScroll = true;
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Projects";
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Selected
    {
        get { return _selected; }
        set
        {
            // A change of case alone is ignored, so the stored casing stays and nothing scrolls or
            // repaints.
            if (string.Equals(_selected, value, StringComparison.OrdinalIgnoreCase)) return;
            _selected = value;
            EnsureVisible();
            Invalidate();
        }
    }

    public int RowCount => _rows.Count;
    /// <summary>
    /// Header rows are skipped. A fresh list is built on every call, so OnKeyDown works on a
    /// snapshot.
    /// </summary>
    public IReadOnlyList<string> Ids => _rows.Where(r => r.Item is not null).Select(r => r.Item!.Id).ToList();

    /// <summary>
    /// Each group adds its header row and then its items in order, so row 0 is always a header when
    /// any group exists.
    /// </summary>
    public void SetGroups(IReadOnlyList<ProjectListGroup> groups)
    {
        _rows = new List<Row>();
        foreach (ProjectListGroup g in groups)
        {
            _rows.Add(new Row(g.Header, null));
            _rows.AddRange(g.Items.Select(i => new Row(null, i)));
        }
        // The old hover index could point at a different row in the new list.
        _hover = -1;
        UpdateScroll();
        Invalidate();
    }

    public void ApplyTheme(ThemePalette p)
    {
        BackColor = p.Panel;
        Invalidate();
    }

    private Font? _bold;
    private Font? _small;
    private Font? _badge;

    /// <summary>
    /// Built on first use from the current Font; DisposeFonts clears them on a font change so the
    /// next access rebuilds them.
    /// </summary>
    private Font Bold { get { return _bold ??= new Font(Font, FontStyle.Bold); } }
    private Font Small { get { return _small ??= DrawKit.Smaller(Font, 0.8f); } }
    private Font BadgeFont { get { return _badge ??= new Font(Font.FontFamily, Font.Size * 0.78f, FontStyle.Bold, Font.Unit); } }

    /// <summary>One line of ids at this font; the one metric every DPI/zoom piece has to agree on.</summary>
    private int RowH { get { return Font.Height + Pad; } }

    /// <summary>Between groups, the line above the header; the first group is clear against the panel's own top edge.</summary>
    private int HeaderH { get { return Small.Height + (int)Math.Round(18 * S); } }
    /// <summary>
    /// At 96 DPI (S = 1) Pad is 8, so the first header is Small.Height + 8 tall and later ones
    /// Small.Height + 18, giving a 10 px larger gap between groups.
    /// </summary>
    private int FirstHeaderH { get { return Small.Height + Pad; } }
    /// <summary>
    /// Scales with DPI: at 150% S is 1.5, so Pad is 12.
    /// </summary>
    private int Pad { get { return (int)Math.Round(8 * S); } }

    /// <summary>An entry in the list: a group header, or one project's item.</summary>
    private sealed record Row(string? Header, ProjectListItem? Item);

    private List<Row> _rows = new List<Row>();
    private int _hover = -1;
    private readonly ToolTip _tip = new ToolTip();

    protected override void OnFontChanged(EventArgs e)
    {
        // Cached fonts are dropped before the base raises FontChanged; the scroll extent is then
        // recomputed from the new RowH.
        DisposeFonts();
        base.OnFontChanged(e);
        UpdateScroll();
        Invalidate();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        UpdateScroll();
        Invalidate();
    }

    private void DisposeFonts()
    {
        _bold?.Dispose(); _small?.Dispose(); _badge?.Dispose();
        _bold = _small = _badge = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeFonts();
            _tip.Dispose();
        }
        base.Dispose(disposing);
    }

    private int RowTop(int index)
    {
        // Starts at the Pad/2 top margin and adds every earlier row's height, so each call is
        // linear in the index. At 96 DPI, row 1 below a first header sits at 4 + Small.Height + 8.
        int top = Pad / 2;
        for (int i = 0; i < index; i++) top += HeightOf(i);
        return top;
    }

    /// <summary>
    /// Only row 0 uses the shorter first-header height.
    /// </summary>
    private int HeightOf(int index) { return _rows[index].Header is null ? RowH : index == 0 ? FirstHeaderH : HeaderH; }
    /// <summary>
    /// Top of the last row plus its height plus a Pad bottom margin; zero when empty, so no
    /// scrollbar appears.
    /// </summary>
    private int TotalHeight { get { return _rows.Count == 0 ? 0 : RowTop(_rows.Count - 1) + HeightOf(_rows.Count - 1) + Pad; } }
    /// <summary>
    /// Width 0 keeps scrolling vertical only.
    /// </summary>
    private void UpdateScroll() { AutoScrollMinSize = new Size(0, TotalHeight); }

    /// <summary>Scroll just enough to bring the selected row into view (every change of the selection goes through here).</summary>
    private void EnsureVisible()
    {
        int index = _rows.FindIndex(r => r.Item is not null && string.Equals(r.Item.Id, _selected, StringComparison.OrdinalIgnoreCase));
        // A null or unknown selection leaves the scroll position alone.
        if (index < 0) return;
        int top = RowTop(index), bottom = top + RowH;
        // AutoScrollPosition.Y is zero or negative, hence the negation. Example: top 400, RowH 24,
        // offset 100, visible 250 gives bottom 424 > 350, so it scrolls to 174 and the row sits at
        // the bottom edge.
        int offset = -AutoScrollPosition.Y, visible = ClientSize.Height;
        if (top < offset) AutoScrollPosition = new Point(0, top);
        else if (bottom > offset + visible) AutoScrollPosition = new Point(0, bottom - visible);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        ThemePalette p = ThemeManager.Palette;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // offset is zero or negative; adding it turns content positions into client positions.
        int offset = AutoScrollPosition.Y, w = ClientSize.Width;

        if (_rows.Count == 0)
        {
            TextRenderer.DrawText(g, "Run a scan to list the projects.", Font, new Rectangle(Pad, Pad, Math.Max(1, w - Pad * 2), Font.Height * 3), p.Muted, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }
        else
        {
            int top = Pad / 2 + offset;
            for (int i = 0; i < _rows.Count; i++)
            {
                int h = HeightOf(i);
                // Rows entirely above or below the client area are skipped.
                if (top + h >= 0 && top <= ClientSize.Height) DrawRow(g, _rows[i], new Rectangle(0, top, w, h), i == _hover, p);
                top += h;
            }
        }

        // The panel's own border. It sits outside the scrolled area, so the rows never have to clip to it.
        g.ResetTransform();
        using Pen wall = new Pen(p.Line);
        g.DrawRectangle(wall, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    private void DrawRow(Graphics g, Row row, Rectangle r, bool hover, ThemePalette p)
    {
        if (row.Header is not null)
        {
            // Header text sits at the bottom of its row, Pad/2 above the next row; the rest of the
            // height becomes the gap above.
            TextRenderer.DrawText(g, row.Header, Small, new Rectangle(r.X + Pad, r.Y, r.Width - Pad * 2, r.Height - Pad / 2), p.Muted, TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            return;
        }
        ProjectListItem item = row.Item!;
        bool selected = string.Equals(item.Id, _selected, StringComparison.OrdinalIgnoreCase);
        // Inset by Pad/2 on each side and 1 px top and bottom so neighbouring highlights do not
        // touch.
        Rectangle inner = new Rectangle(r.X + Pad / 2, r.Y + 1, r.Width - Pad, r.Height - 2);

        if (selected || hover)
        {
            // Selection takes precedence over hover; hover is a faint mix of the ink and panel
            // colours.
            using (GraphicsPath path = DrawKit.Round(inner, 5 * S)) using (SolidBrush b = new SolidBrush(selected ? p.SelBg : ThemeManager.Mix(p.Ink, p.Panel, 0.08f))) g.FillPath(b, path);
        }

        // Laid out from the right: the dependents count takes its space first, then the id gets
        // what remains after the badge slots.
        int right = inner.Right - Pad;

        // Dependents: how many scanned projects depend on this one, shown as a count at the right edge.
        if (item.Dependents > 0)
        {
            string dependentsText = "← " + item.Dependents.ToString(System.Globalization.CultureInfo.InvariantCulture);
            int dependentsWidth = DrawKit.Measure(dependentsText, Small).Width;
            TextRenderer.DrawText(g, dependentsText, Small, new Rectangle(right - dependentsWidth, inner.Y, dependentsWidth, inner.Height), p.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            right -= dependentsWidth + Pad;
        }

        int secretsWidth = (item.Marks.HasS ? BadgeSlot() : 0) + (item.Marks.HasF ? BadgeSlot() : 0);
        Font idFont = selected ? Bold : Font;
        // Capped so a long id ends in an ellipsis instead of running under the badges; the floor
        // of 1 avoids a negative width. Example: 120 px of room and two 20 px badge slots cap the
        // id at 80.
        int idWidth = Math.Min(DrawKit.Measure(item.Id, idFont).Width, Math.Max(1, right - (inner.X + Pad) - secretsWidth));
        TextRenderer.DrawText(g, item.Id, idFont, new Rectangle(inner.X + Pad, inner.Y, idWidth, inner.Height), p.Ink, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        // Badges follow the id's drawn width plus a 5*S gap, not a fixed column.
        int x = inner.X + Pad + idWidth + (int)Math.Round(5 * S);
        if (item.Marks.HasS) { DrawBadge(g, "S", p.SecretS, p, x, inner); x += BadgeSlot(); }
        if (item.Marks.HasF) DrawBadge(g, "F", p.SecretF, p, x, inner);
    }

    /// <summary>
    /// Measured with "S" for both badges, plus 4*S spacing; the same value reserves space in
    /// DrawRow.
    /// </summary>
    private int BadgeSlot() { return DrawKit.PillSize("S", BadgeFont, (int)Math.Round(4 * S), (int)Math.Round(S)).Width + (int)Math.Round(4 * S); }

    private void DrawBadge(Graphics g, string text, Color colour, ThemePalette p, int x, Rectangle inner)
    {
        Size size = DrawKit.PillSize(text, BadgeFont, (int)Math.Round(4 * S), (int)Math.Round(S));
        DrawKit.Pill(g, new Rectangle(x, inner.Y + (inner.Height - size.Height) / 2, size.Width, size.Height), text, BadgeFont, p.OnBadge, colour, colour);
    }

    private int RowAt(Point client)
    {
        // Mirrors OnPaint's layout. Returns -1 inside the top Pad/2 margin or below the last row.
        int top = Pad / 2 + AutoScrollPosition.Y;
        for (int i = 0; i < _rows.Count; i++)
        {
            int h = HeightOf(i);
            if (client.Y >= top && client.Y < top + h) return i;
            top += h;
        }
        return -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken on any button so the arrow keys work straight after a click.
        Focus();
        if (e.Button != MouseButtons.Left) return;
        int index = RowAt(e.Location);
        // Header clicks are ignored, and Selected is not changed here.
        if (index >= 0 && _rows[index].Item is { } item) ProjectPicked?.Invoke(item.Id);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int index = RowAt(e.Location);
        if (index >= 0 && _rows[index].Item is null) index = -1;        // headers are not targets
        // Returning early keeps the tooltip and the repaint from being redone on every move within
        // the same row.
        if (index == _hover) return;
        _hover = index;
        Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
        // A tooltip appears only for items with marks; passing null clears it.
        _tip.SetToolTip(this, index >= 0 && _rows[index].Item!.Marks.Any ? _rows[index].Item!.Id + "\n" + _rows[index].Item!.Marks.Tooltip : null);
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover < 0) return;
        _hover = -1;
        Invalidate();
    }

    // Arrows, Page Up/Down and Home/End are kept by the control for keyboard navigation.
    protected override bool IsInputKey(Keys keyData)
    {
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Down: case Keys.Up: case Keys.Home: case Keys.End: case Keys.PageDown: case Keys.PageUp: return true;
        }
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        IReadOnlyList<string> ids = Ids;
        if (ids.Count == 0) return;
        // -1 when nothing is selected or the selection is not listed; then every arrow and page
        // key picks the first id.
        int index = ids.ToList().FindIndex(i => string.Equals(i, _selected, StringComparison.OrdinalIgnoreCase));
        // One screen less one row. Example: height 300 and RowH 24 give 300 / 24 - 1 = 11 ids.
        int step = Math.Max(1, ClientSize.Height / RowH - 1);
        int next = e.KeyCode switch
        {
            Keys.Down => index < 0 ? 0 : Math.Min(ids.Count - 1, index + 1),
            Keys.Up => index < 0 ? 0 : Math.Max(0, index - 1),
            Keys.PageDown => index < 0 ? 0 : Math.Min(ids.Count - 1, index + step),
            Keys.PageUp => index < 0 ? 0 : Math.Max(0, index - step),
            Keys.Home => 0,
            Keys.End => ids.Count - 1,
            _ => -2,
        };
        // -2 marks any other key, which is left unhandled for the base control.
        if (next == -2) return;
        e.Handled = true;
        // Nothing is raised at either end of the list, where the clamp leaves the index unchanged.
        if (next != index) ProjectPicked?.Invoke(ids[next]);
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
