namespace SOLMEVIO.Switchyard.UI.Panels;

// Small reusable constructors for the plain-language UI these panels share: a bold group heading,
// a wrapping explanation, a titled section, and a tidy stack. Kept here, not sprinkled through the
// builders, so the whole window speaks one consistent voice.
internal static class UiKit
{
    /// <summary>A bold group / section heading.</summary>
    public static Label Heading(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Dock = DockStyle.Top,
        Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold),
        Padding = new Padding(0, 6, 0, 3)
    };

    /// <summary>A wrapping label block for notes and descriptions.</summary>
    public static WrapLabel Summary(string text = "") => new()
    {
        Text = text,
        Padding = new Padding(0, 0, 0, 6)
    };

    /// <summary>A heading placed above its content.</summary>
    public static Control Section(string heading, Control body)
    {
        // Docking runs from the last-added control first. Adding the heading after the body lets
        // it claim the top before the Fill body takes the rest; the reverse order lets the body
        // cover the heading.
        var panel = new Panel { Dock = DockStyle.Fill };
        body.Dock = DockStyle.Fill;
        panel.Controls.Add(body);
        panel.Controls.Add(Heading(heading));
        return panel;
    }

    /// <summary>A vertical TableLayout whose rows share the available height.</summary>
    public static TableLayoutPanel Stack(params Control[] parts)
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = parts.Length };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        foreach (var part in parts)
        {
            // Each row gets an equal share, so three parts get 33.3% each.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / parts.Length));
            // With no cell given, parts fill the single column top to bottom in argument order.
            layout.Controls.Add(part);
        }
        return layout;
    }

    /// <summary>A tab page holding its content filled to the page.</summary>
    public static TabPage Page(string title, Control content)
    {
        var page = new TabPage(title) { Padding = new Padding(8) };
        // Any Dock the caller set on the content is overwritten here.
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        return page;
    }
}
