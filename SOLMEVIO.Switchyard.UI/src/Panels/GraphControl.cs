using System.Drawing.Drawing2D;
using SOLMEVIO.Switchyard.Core.Graph;
using SOLMEVIO.Switchyard.UI.Native;
using SOLMEVIO.Switchyard.UI.Theming;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>
/// One project's neighbourhood as lanes: a column per tier, the boxes stacked in it, and an arrow
/// from each project to what it references (solid for a project reference, dashed for a package).
/// The caller builds the <see cref="GraphLayoutResult"/>; double-clicking a box raises
/// <see cref="NodeActivated"/> with its id.
/// </summary>
internal sealed class GraphControl : ScrollableControl, IThemed
{
    /// <summary>Null whenever the installed layout has no nodes, so an empty layout draws as none.</summary>
    private GraphLayoutResult? _layout;
    /// <summary>Rebuilt on every paint in content coordinates; hit-testing reads the last paint's boxes.</summary>
    private readonly Dictionary<string, Rectangle> _boxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ToolTip _tip = new();
    private string? _hover;
    private Font? _bold;

    /// <summary>A box was double-clicked; the argument is the project id.</summary>
    public event Action<string>? NodeActivated;

    public GraphControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AutoScroll = true;
        TabStop = false;
        AccessibleRole = AccessibleRole.Diagram;
        AccessibleName = "Project graph";
    }

    /// <summary>DPI factor; pixel constants below are written for 96 DPI.</summary>
    float S => Dpi.Scale;
    /// <summary>The chosen project's label and the lane titles.</summary>
    Font Bold => _bold ??= new Font(Font, FontStyle.Bold);

    public void ApplyTheme(ThemePalette p)
    {
        BackColor = p.Panel;
        Invalidate();
    }

    /// <summary>Installs a prepared layout and scrolls back to the start. <c>null</c> clears the canvas.</summary>
    public void SetLayout(GraphLayoutResult? layout)
    {
        _layout = layout is { Nodes.Count: > 0 } ? layout : null;
        _hover = null;
        _tip.SetToolTip(this, null);
        AutoScrollPosition = Point.Empty;
        UpdateScroll();
        Invalidate();
    }

    readonly record struct Dims(int BoxW, int BoxH, int Gap, int Margin, int Header, int RowH);

    Dims Metrics()
    {
        var widest = 0;
        if (_layout is not null)
            foreach (var n in _layout.Nodes)
                widest = Math.Max(widest, DrawKit.Measure(n.Label, Bold).Width);
        var pad = (int)Math.Round(8 * S);
        // Box width follows the widest label between 8 and 15 font heights; longer labels end in
        // an ellipsis. The lane gap leaves room for the curves and their arrowheads.
        var boxW = Math.Max(Font.Height * 8, Math.Min(widest, Font.Height * 15)) + pad * 2;
        var boxH = Font.Height + (int)Math.Round(10 * S);
        return new(boxW, boxH, Font.Height * 5, (int)Math.Round(12 * S),
            Bold.Height + (int)Math.Round(14 * S), boxH + (int)Math.Round(8 * S));
    }

    static Rectangle BoxOf(LayoutNode n, Dims m) => new(
        m.Margin + n.Column * (m.BoxW + m.Gap),
        m.Margin + m.Header + n.Row * m.RowH,
        m.BoxW, m.BoxH);

    void UpdateScroll()
    {
        if (_layout is null) { AutoScrollMinSize = Size.Empty; return; }
        var m = Metrics();
        var cols = _layout.Columns;
        AutoScrollMinSize = new Size(
            m.Margin * 2 + cols * m.BoxW + Math.Max(0, cols - 1) * m.Gap,
            m.Margin * 2 + m.Header + _layout.Rows * m.RowH);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // The cached font derives from Font, so it is dropped and rebuilt lazily.
        _bold?.Dispose(); _bold = null;
        base.OnFontChanged(e);
        UpdateScroll(); Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _bold?.Dispose(); _tip.Dispose(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        try
        {
            Draw(e.Graphics);
            // Drawing translates by the scroll offset; the border stays on the client area.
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
        _boxes.Clear();
        if (_layout is null)
        {
            TextRenderer.DrawText(g, "Pick a project to draw what it references and what references it.", Font,
                new Point((int)(10 * S), (int)(10 * S)), p.Muted);
            return;
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        var m = Metrics();
        foreach (var n in _layout.Nodes) _boxes[n.Id] = BoxOf(n, m);

        // Each lane: a faint band the height of the tallest lane, titled with its tier.
        using var band = new SolidBrush(ThemeManager.Mix(p.Ink, p.Panel, 0.03f));
        var laneH = m.Header + _layout.Rows * m.RowH;
        foreach (var lane in _layout.Nodes.GroupBy(n => n.Column).OrderBy(l => l.Key))
        {
            var x = m.Margin + lane.Key * (m.BoxW + m.Gap);
            var pad = (int)Math.Round(6 * S);
            using var path = DrawKit.Round(new Rectangle(x - pad, m.Margin - pad, m.BoxW + pad * 2, laneH + pad), 6 * S);
            g.FillPath(band, path);
            TextRenderer.DrawText(g, "Tier " + lane.First().Tier, Bold,
                new Rectangle(x, m.Margin, m.BoxW, Bold.Height), p.Muted,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // Edges come before boxes so the boxes cover the curve ends.
        DrawEdges(g, m, p);
        foreach (var n in _layout.Nodes) DrawNode(g, n, _boxes[n.Id], p);
    }

    void DrawEdges(Graphics g, Dims m, ThemePalette p)
    {
        var w = Math.Max(1f, 1.3f * S);
        foreach (var e in _layout!.Edges)
        {
            if (!_boxes.TryGetValue(e.From, out var a) || !_boxes.TryGetValue(e.To, out var b)) continue;
            // An edge at the hovered box is drawn in the selection colour, so its neighbours stand out.
            var hot = _hover is not null && (string.Equals(e.From, _hover, StringComparison.OrdinalIgnoreCase)
                                             || string.Equals(e.To, _hover, StringComparison.OrdinalIgnoreCase));
            var colour = hot ? p.Sel : p.Edge;
            using var pen = new Pen(colour, hot ? w * 1.5f : w);
            if (!e.Project) pen.DashStyle = DashStyle.Dash;
            var ay = a.Top + a.Height / 2f;
            var by = b.Top + b.Height / 2f;
            PointF c1, c2, end;
            PointF start;
            if (a.X > b.X)
            {
                // The referenced project sits in a lane to the left: from the left side of the
                // source to the right side of the target.
                start = new PointF(a.Left, ay); end = new PointF(b.Right, by);
                var mid = (start.X + end.X) / 2f;
                c1 = new PointF(mid, ay); c2 = new PointF(mid, by);
            }
            else if (a.X < b.X)
            {
                start = new PointF(a.Right, ay); end = new PointF(b.Left, by);
                var mid = (start.X + end.X) / 2f;
                c1 = new PointF(mid, ay); c2 = new PointF(mid, by);
            }
            else
            {
                // Same lane: both ends on the left side, bulging into the gap.
                var reach = m.Gap * 0.45f;
                start = new PointF(a.Left, ay); end = new PointF(b.Left, by);
                c1 = new PointF(a.Left - reach, ay); c2 = new PointF(b.Left - reach, by);
            }
            g.DrawBezier(pen, start, c1, c2, end);
            Arrowhead(g, c2, end, colour);
        }
    }

    /// <summary>A filled arrowhead at <paramref name="tip"/>, pointing away from <paramref name="from"/>.</summary>
    void Arrowhead(Graphics g, PointF from, PointF tip, Color colour)
    {
        var dx = tip.X - from.X;
        var dy = tip.Y - from.Y;
        var len = (float)Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.01f) return;
        dx /= len; dy /= len;
        var size = 7 * S;
        var half = 3.5f * S;
        var baseX = tip.X - dx * size;
        var baseY = tip.Y - dy * size;
        using var brush = new SolidBrush(colour);
        g.FillPolygon(brush, new[]
        {
            tip,
            new PointF(baseX - dy * half, baseY + dx * half),
            new PointF(baseX + dy * half, baseY - dx * half),
        });
    }

    void DrawNode(Graphics g, LayoutNode n, Rectangle r, ThemePalette p)
    {
        // The chosen project in the selection colours, the projects that reference it in the
        // colours of a direct impact, and what it references plain.
        var (fill, stroke, strokeW) = n.Role switch
        {
            LayoutRole.Selected => (p.SelBg, p.Sel, 2f),
            LayoutRole.Dependent => (p.DirectBg, p.Direct, 1.4f),
            _ => (p.Panel, p.Line, 1f),
        };
        if (string.Equals(_hover, n.Id, StringComparison.OrdinalIgnoreCase))
            stroke = ControlPaint.Light(stroke, 0.2f);
        // Packages are the roundest, apps the squarest, as on the Projects tab.
        var radius = n.Kind == NodeKind.Package ? 9f * S : n.Kind == NodeKind.App ? 3f * S : 5f * S;
        using var path = DrawKit.Round(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), radius);
        using var b = new SolidBrush(fill);
        using var pen = new Pen(stroke, Math.Max(1f, strokeW * S)) { LineJoin = LineJoin.Round };
        g.FillPath(b, path);
        g.DrawPath(pen, path);
        var pad = (int)Math.Round(8 * S);
        TextRenderer.DrawText(g, n.Label, n.Role == LayoutRole.Selected ? Bold : Font,
            new Rectangle(r.X + pad, r.Y, Math.Max(1, r.Width - pad * 2), r.Height), p.Ink,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    string? HitTest(Point client)
    {
        var pt = new Point(client.X - AutoScrollPosition.X, client.Y - AutoScrollPosition.Y);
        foreach (var (id, r) in _boxes)
            if (r.Contains(pt)) return id;
        return null;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && HitTest(e.Location) is { } id) NodeActivated?.Invoke(id);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var id = HitTest(e.Location);
        // Only a change of box updates the tooltip and repaints.
        if (string.Equals(id, _hover, StringComparison.OrdinalIgnoreCase)) return;
        _hover = id;
        Cursor = id is null ? Cursors.Default : Cursors.Hand;
        var node = id is null ? null : _layout?.Nodes.FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));
        _tip.SetToolTip(this, node is null ? null
            : $"{node.Id}\n{ResultTables.KindText(node.Kind)}, tier {node.Tier}\nDouble-click to show its graph.");
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover is null) return;
        _hover = null;
        Cursor = Cursors.Default;
        _tip.SetToolTip(this, null);
        Invalidate();
    }
}
