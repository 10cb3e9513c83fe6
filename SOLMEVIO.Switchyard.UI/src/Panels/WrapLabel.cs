namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>
/// A borderless, read-only label that wraps its text onto as many lines as its width allows and
/// grows downward to show them — the common plain-language description under a group or a button.
/// <see cref="Label.AutoSize"/> is turned on so it also expands itself before it has been parented,
/// which keeps it from being laid out as a tiny box on first paint.
/// </summary>
internal sealed class WrapLabel : Label
{
    public WrapLabel()
    {
        // Auto-size and dock to the top of the host so the label expands vertically, rather than the
        // text clipping off a fixed box (which happens the moment the text outgrows one line).
        AutoSize = true;
        Dock = DockStyle.Top;
    }

    // Measure the block at its real client width and return that full height; the host then sizes
    // the cell to the block. Falls back to the parent's width when none is proposed; measuring with
    // no width makes WinForms clamp the text into a single line.
    public override Size GetPreferredSize(Size proposedSize)
    {
        // A width of 0 or int.MaxValue means unbounded. In that case the parent's width is used so
        // the text can still wrap.
        var width = proposedSize.Width is > 0 and < int.MaxValue ? proposedSize.Width : Parent?.DisplayRectangle.Width ?? 0;
        if (width <= 0)
        {
            return base.GetPreferredSize(proposedSize);
        }
        // Height 0 leaves the height unconstrained, so the result is the full wrapped height.
        return base.GetPreferredSize(new Size(width, 0));
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        if (Parent is { } p)
        {
            // The wrapped height depends on the parent's width, so every parent resize has to
            // measure again.
            p.Resize += (_, _) => PerformLayout();
        }
    }
}
