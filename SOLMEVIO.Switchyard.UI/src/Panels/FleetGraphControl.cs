/*
 * Draws a prepared fleet layout as columns of rounded boxes joined by Bezier curves, coloured by a
 * highlight, with hover tooltips and click reporting. SetLayout installs a layout and recomputes
 * the scroll extent, while SetHighlight only repaints. Every paint rebuilds _boxes from the
 * current metrics, and hit-testing, hover, tooltips and NodeClicked all read those recorded
 * rectangles, so interaction always matches the last drawing. Metrics derives every size from the
 * font height and DPI scale, which is why font and DPI changes also recompute the scroll extent.
 */
using System.Drawing.Drawing2D;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.UI.Theming;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>
/// The dependency-direction fleet graph: columns, three colours, highlight, scroll and tooltips.
/// The caller builds the <see cref="FleetLayoutResult"/>; the control owns all GDI+ objects.
/// </summary>
internal sealed class FleetGraphControl : ScrollableControl, IThemed
{
    private FleetLayoutResult? _layout;
    private FleetHighlight _highlight = FleetHighlight.None;
    /// <summary>
    /// Node id to box rectangle in unscrolled content coordinates, refilled on each paint; keys are
    /// case-insensitive, like the hover comparisons.
    /// </summary>
    private readonly Dictionary<string, Rectangle> _boxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ToolTip _tip = new();
    /// <summary>
    /// Id of the box under the mouse, or null; it drives the lighter hover stroke and the tooltip.
    /// </summary>
    private string? _hover;
    /// <summary>
    /// _head is created lazily by Head and rebuilt after a font change.
    /// </summary>
    private Font? _bold, _head;
    /// <summary>Click a box to select it and reveal its whole relationship; the caller decides what to show.</summary>
    public event Action<string>? NodeClicked;

    public FleetGraphControl()
    {
        // Double buffering with all painting in WM_PAINT avoids flicker; ResizeRedraw repaints on
        // resize because the border depends on ClientSize.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AutoScroll = true;
        TabStop = false;
        AccessibleRole = AccessibleRole.Diagram;
        AccessibleName = "Dependency graph";
    }

    /// <summary>DPI factor. Every interaction hit-tests through the boxes recorded while drawing,
    /// so scaling never splits them.</summary>
    float S => Native.Dpi.Scale;
    Font Head => _head ??= new Font(Font, FontStyle.Bold);
    public FleetLayoutResult? Fleet => _layout;

    public void ApplyTheme(ThemePalette p)
    {
        BackColor = p.Panel;
        Invalidate();
    }

    /// <summary>Installs a prepared layout. <c>null</c> clears the canvas.</summary>
    public void SetLayout(FleetLayoutResult? layout, FleetHighlight? highlight = null)
    {
        // A layout with no nodes counts as none, so the empty-canvas message shows and no scroll
        // extent is set.
        _layout = layout is { Nodes.Count: > 0 } ? layout : null;
        _highlight = highlight ?? FleetHighlight.None;
        UpdateScroll();
        Invalidate();
    }

    /// <summary>Redraws without rebuilding the layout.</summary>
    public void SetHighlight(FleetHighlight highlight)
    {
        _highlight = highlight;
        Invalidate();
    }

    public void ScrollTo(string id)
    {
        // With no layout or an unknown id, nothing scrolls.
        if (_layout?.Find(id) is not { } node) return;
        var m = Metrics();
        var box = BoxOf(node, m);
        // AutoScrollPosition is negative when scrolled, so negating it gives the visible area in
        // content coordinates: scrolled 200 px right, X is -200 and view.X is 200.
        var view = new Rectangle(-AutoScrollPosition.X, -AutoScrollPosition.Y, ClientSize.Width, ClientSize.Height);
        if (view.Contains(box)) return;
        // Otherwise place the box one column gap from the left and two rows below the top, clamped
        // at 0.
        AutoScrollPosition = new Point(Math.Max(0, box.X - m.Gap), Math.Max(0, box.Y - m.RowH * 2));
    }

    readonly record struct Dims(int BoxW, int BoxH, int Gap, int RowGap, int Margin, int Header, int RowH);

    /// <summary>
    /// Box width fits the widest label plus marks, clamped between 8 and 15 font heights, plus
    /// padding on both sides; with font height 16 and scale 1, a 300 px label gives min(300, 240) =
    /// 240, then 240 + 16 = 256, and BoxH 24, RowGap 5, RowH 29, Gap 64.
    /// </summary>
    Dims Metrics()
    {
        var widest = 0;
        if (_layout is not null)
            foreach (var n in _layout.Nodes)
                widest = Math.Max(widest, TextRenderer.MeasureText(
                    n.Label + n.Marks.Text + (n.VersionProblem ? " ⚠" : ""), Font).Width);
        var pad = (int)Math.Round(8 * S);
        var maxBoxWidth = Font.Height * 15;
        var boxW = Math.Max(Font.Height * 8, Math.Min(widest, maxBoxWidth)) + pad * 2;
        var boxH = Font.Height + (int)Math.Round(8 * S);
        var rowGap = (int)Math.Round(5 * S);
        return new(boxW, boxH, Font.Height * 4, rowGap,
            (int)Math.Round(12 * S), Head.Height + (int)Math.Round(12 * S), boxH + rowGap);
    }

    /// <summary>
    /// Maps a node's grid cell to content coordinates; with the metrics above, column 2 starts at x
    /// = 12 + 2 × (256 + 64) = 652, and row 3 sits 3 × 29 = 87 px below the header.
    /// </summary>
    static Rectangle BoxOf(FleetNode n, Dims m) => new(
        m.Margin + n.Column * (m.BoxW + m.Gap),
        m.Margin + m.Header + n.Row * m.RowH,
        m.BoxW, m.BoxH);

    void UpdateScroll()
    {
        if (_layout is null) { AutoScrollMinSize = Size.Empty; return; }
        var m = Metrics();
        var cols = _layout.Columns.Count;
        // Columns plus the gaps between them, with Max(0, …) covering zero columns; height uses
        // the layout's row count.
        AutoScrollMinSize = new Size(
            m.Margin * 2 + cols * m.BoxW + Math.Max(0, cols - 1) * m.Gap,
            m.Margin * 2 + m.Header + _layout.Rows * m.RowH);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // Cached fonts were built from the old Font, so they are dropped and rebuilt on next use.
        _bold?.Dispose(); _head?.Dispose(); _bold = _head = null;
        base.OnFontChanged(e);
        UpdateScroll(); Invalidate();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // Metrics depend on the DPI, so the scroll extent is recomputed after a DPI change.
        UpdateScroll(); Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _bold?.Dispose(); _head?.Dispose(); _tip.Dispose(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Drawing failures of these types show a message instead of leaving the exception to
        // escape from the paint handler.
        try
        {
            Draw(e.Graphics);
            // Draw translated by the scroll position; resetting keeps the border on the client
            // edges.
            e.Graphics.ResetTransform();
            using var line = new Pen(ThemeManager.Palette.Line);
            e.Graphics.DrawRectangle(line, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or OverflowException or System.Runtime.InteropServices.ExternalException)
        {
            e.Graphics.ResetTransform();
            TextRenderer.DrawText(e.Graphics, "The graph could not be drawn.", Font,
                new Point(8, 8), ThemeManager.Palette.Bad);
        }
    }

    void Draw(Graphics g)
    {
        var p = ThemeManager.Palette;
        // Cleared on every paint so hit-testing never uses rectangles from an earlier layout; with
        // no layout, nothing can be hit.
        _boxes.Clear();
        if (_layout is null)
        {
            TextRenderer.DrawText(g, "Run a scan to draw the dependency graph.", Font,
                new Point((int)(10 * S), (int)(10 * S)), p.Muted);
            return;
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Everything below is drawn in content coordinates; HitTest undoes the same offset.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        var m = Metrics();
        // Boxes are recorded before edges because DrawEdges looks up each edge's endpoints here.
        foreach (var n in _layout.Nodes) _boxes[n.Id] = BoxOf(n, m);

        foreach (var c in _layout.Columns)
            TextRenderer.DrawText(g, c.Title, Head,
                new Rectangle(m.Margin + c.Column * (m.BoxW + m.Gap), m.Margin, m.BoxW, Head.Height),
                p.Muted, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        // Edges first so the filled boxes cover the curve ends.
        DrawEdges(g, m, p);
        foreach (var n in _layout.Nodes) DrawNode(g, n, _boxes[n.Id], m, p);
    }

    void DrawEdges(Graphics g, Dims m, ThemePalette p)
    {
        // While a highlight is active, non-hot edges fade to alpha 16; otherwise they use alpha
        // 95.
        var focused = _highlight.Active;
        using var bg = new Pen(Color.FromArgb(focused ? 20 : 95, p.Edge), Math.Max(1f, S));
        using var bgLow = new Pen(Color.FromArgb(16, p.Edge), Math.Max(1f, S));
        using var hot = new Pen(Color.FromArgb(240, p.Direct), Math.Max(1.8f, 1.8f * S));
        // Two passes draw non-hot edges first and hot edges second, so highlighted curves lie on
        // top.
        foreach (var pass in new[] { false, true })
            foreach (var e in _layout!.Edges)
            {
                var isHot = _highlight.IsHot(e);
                if (isHot != pass) continue;
                // Edges whose endpoints have no box are skipped.
                if (!_boxes.TryGetValue(e.From, out var a) || !_boxes.TryGetValue(e.To, out var bx)) continue;
                var ay = a.Top + a.Height / 2f;
                var by = bx.Top + bx.Height / 2f;
                using var path = new GraphicsPath();
                // A target further left gets an S-curve from the source's left side to the
                // target's right side, with both control points at the horizontal midpoint.
                if (a.X > bx.X)
                {
                    var x0 = a.Left; var x1 = bx.Right;
                    var mid = (x0 + x1) / 2f;
                    path.AddBezier(x0, ay, mid, ay, mid, by, x1, by);
                }
                else
                {
                    var x0 = a.Left; var x1 = bx.Left;
                    // For a target in the same or a later column, the curve leaves and enters from
                    // left sides, bulging left by 45% of the gap: 28.8 px for a 64 px gap.
                    var reach = m.Gap * 0.45f;
                    path.AddBezier(x0, ay, x0 - reach, ay, x1 - reach, by, x1, by);
                }
                g.DrawPath(isHot ? hot : focused ? bgLow : bg, path);
            }
    }

    void DrawNode(Graphics g, FleetNode n, Rectangle r, Dims m, ThemePalette p)
    {
        var role = _highlight.RoleOf(n.Id);
        var radius = n.Kind == NodeKind.Package ? 9f * S : n.Kind == NodeKind.App ? 3f * S : 5f * S;
        // Highlight roles set their own colours; other boxes keep the panel fill, with an outline
        // picked by S mark, F mark, package kind, then plain line, and a thicker stroke when any
        // mark is present.
        var (fill, stroke, strokeW) = role switch
        {
            FleetRole.Changed => (p.SelBg, p.Sel, 2f),
            FleetRole.Direct => (p.DirectBg, p.Direct, 1.6f),
            FleetRole.Cascade => (p.CascadeBg, p.Cascade, 1.4f),
            _ => (p.Panel,
                n.Marks.HasS ? p.SecretS : n.Marks.HasF ? p.SecretFOutline : n.Kind == NodeKind.Package ? p.Ok : p.Line,
                n.Marks.Any ? 1.5f : 1f),
        };
        var ink = p.Ink;
        // Unrelated boxes recede, marks included.
        if (role == FleetRole.Dimmed)
        {
            fill = ThemeManager.Mix(fill, p.Panel, p.Dim);
            stroke = ThemeManager.Mix(stroke, p.Panel, p.Dim);
            ink = ThemeManager.Mix(ink, p.Panel, p.Dim);
        }
        // Hover lightens the outline, except on dimmed boxes.
        if (string.Equals(_hover, n.Id, StringComparison.OrdinalIgnoreCase) && role != FleetRole.Dimmed)
            stroke = ControlPaint.Light(stroke, 0.2f);
        // The half-pixel inset keeps the anti-aliased stroke inside the box's pixels.
        using var path = DrawKit.Round(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), radius);
        using var b = new SolidBrush(fill);
        using var pen = new Pen(stroke, Math.Max(1f, strokeW * S)) { LineJoin = LineJoin.Round };
        if (n.Kind == NodeKind.InSolutionLibrary) pen.DashStyle = DashStyle.Dash;
        g.FillPath(b, path);
        g.DrawPath(pen, path);
        var marks = n.Marks.Text + (n.VersionProblem ? " ⚠" : "");
        var markW = marks.Length == 0 ? 0 : DrawKit.Measure(marks, Font).Width;
        var pad = (int)Math.Round(8 * S);
        // The label gets what is left after padding and marks, at least 1 px, and is ellipsised
        // beyond that: a 256 px box with 8 px padding and 30 px marks allows at most 210 px.
        var labelW = Math.Min(DrawKit.Measure(n.Label, Font).Width, Math.Max(1, r.Width - pad * 2 - markW));
        TextRenderer.DrawText(g, n.Label, Font,
            new Rectangle(r.X + pad, r.Y, labelW, r.Height),
            ink, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        if (marks.Length > 0)
        {
            // Dimmed boxes draw marks in the dimmed ink; otherwise S marks use the bad colour, F
            // marks the warning colour, and others the muted colour.
            var c = role == FleetRole.Dimmed ? ink : n.Marks.HasS ? p.Bad : n.Marks.HasF ? p.Warn : p.Muted;
            TextRenderer.DrawText(g, marks, Font,
                new Rectangle(r.X + pad + labelW, r.Y, markW + pad, r.Height), c,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    string? HitTest(Point client)
    {
        // Subtracting the negative scroll offset converts client to content coordinates, matching
        // the stored boxes.
        var p = new Point(client.X - AutoScrollPosition.X, client.Y - AutoScrollPosition.Y);
        foreach (var (id, r) in _boxes)
            if (r.Contains(p)) return id;
        return null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Only left clicks raise NodeClicked, with the id as stored in _boxes.
        if (HitTest(e.Location) is { } id) NodeClicked?.Invoke(id);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var node = HitTest(e.Location);
        // Nothing changes while the pointer stays on the same box or stays off all boxes, so the
        // tooltip and repaint happen only when the hovered node changes.
        if (string.Equals(node, _hover, StringComparison.OrdinalIgnoreCase)) return;
        _hover = node;
        Cursor = node is null ? Cursors.Default : Cursors.Hand;
        // The tooltip shows id, kind and tier, plus the marks' tooltip when any are present; off a
        // box it is cleared.
        _tip.SetToolTip(this, node is not null && _layout?.Find(node) is { } n
            ? $"{n.Id}\n{ResultTables.KindText(n.Kind)}, tier {n.Tier}" + (n.Marks.Any ? "\n" + n.Marks.Tooltip : "")
            : null);
        // Repaint to apply or remove the hover outline.
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Nothing to clear when no box was hovered.
        if (_hover is null) return;
        _hover = null;
        Cursor = Cursors.Default;
        _tip.SetToolTip(this, null);
        Invalidate();
    }
}
