using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Theming;

/// <summary>
/// Colours a form and everything in it with <see cref="ThemeManager.Palette"/>. Only the form,
/// the pages and the controls with a surface of their own (inputs, buttons, grids, strips) get
/// colours; labels, layout panels and the like inherit them from their parent, so a colour that
/// a panel sets on purpose (a warning banner, an error text) is left alone. Each
/// <see cref="IThemed"/> control is called after its children, so it has the last word.
/// </summary>
internal static class ThemeApplier
{
    public static void Apply(Control root) => Walk(root, ThemeManager.Palette);

    private static void Walk(Control c, ThemePalette p)
    {
        switch (c)
        {
            case Form or TabControl:
                c.BackColor = p.Bg;
                c.ForeColor = p.Ink;
                break;
            case TabPage page:
                page.UseVisualStyleBackColor = false;
                page.BackColor = p.Panel;
                page.ForeColor = p.Ink;
                break;
            case TextBoxBase or ComboBox or ListBox or NumericUpDown:
                c.BackColor = p.Input;
                c.ForeColor = p.Ink;
                break;
            case Button button:
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = p.Line;
                button.FlatAppearance.MouseOverBackColor = ThemeManager.Mix(p.Ink, p.Bg, 0.08f);
                button.FlatAppearance.MouseDownBackColor = p.SelBg;
                button.BackColor = p.Bg;
                button.ForeColor = p.Ink;
                break;
            case DataGridView grid:
                Grid(grid, p);
                break;
            case ToolStrip strip:
                strip.RenderMode = ToolStripRenderMode.System;
                strip.BackColor = p.Bg;
                strip.ForeColor = p.Ink;
                break;
            case LinkLabel link:
                link.LinkColor = p.Sel;
                link.ActiveLinkColor = p.Sel;
                link.VisitedLinkColor = p.Sel;
                break;
        }
        // A grid's children are its scroll bars and editing box, which it colours itself.
        if (c is not DataGridView)
        {
            foreach (Control child in c.Controls) Walk(child, p);
        }
        if (c is IThemed themed) themed.ApplyTheme(p);
    }

    private static void Grid(DataGridView grid, ThemePalette p)
    {
        // Without this the column headers keep the system look and ignore the colours below.
        grid.EnableHeadersVisualStyles = false;
        grid.BackgroundColor = p.Panel;
        grid.GridColor = p.Line;
        grid.DefaultCellStyle.BackColor = p.Input;
        grid.DefaultCellStyle.ForeColor = p.Ink;
        grid.DefaultCellStyle.SelectionBackColor = p.SelBg;
        grid.DefaultCellStyle.SelectionForeColor = p.Ink;
        grid.ColumnHeadersDefaultCellStyle.BackColor = p.Bg;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = p.Ink;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = p.Bg;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = p.Ink;
        grid.RowHeadersDefaultCellStyle.BackColor = p.Bg;
        grid.RowHeadersDefaultCellStyle.ForeColor = p.Ink;
    }
}
