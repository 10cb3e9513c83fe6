/*
 * Labelled editable combo box with an action button. The button or Enter raises ProjectChosen with
 * the trimmed text, which may be any typed text, not only a listed id. SetProjects replaces the
 * list and keeps the typed text only if it still matches an id, ignoring case.
 */
using System.ComponentModel;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>Editable project dropdown (list + free text) shared by every panel that acts on one assembly.</summary>
internal sealed class ProjectPicker : UserControl
{
    private readonly ComboBox _combo = new() { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 6, 3) };
    private readonly Button _go;

    public event Action<string>? ProjectChosen;

    public ProjectPicker(string buttonText)
    {
        Dock = DockStyle.Top;
        AutoSize = true;

        // The label and button size to their content; the combo takes the remaining width.
        TableLayoutPanel table = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 1 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _go = new Button { Text = buttonText, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        table.Controls.Add(new Label { Text = "Project:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 6, 0) }, 0, 0);
        table.Controls.Add(_combo, 1, 0);
        table.Controls.Add(_go, 2, 0);
        Controls.Add(table);

        _go.Click += (_, _) => Choose();
        _combo.KeyDown += (_, e) =>
        {
            // SuppressKeyPress stops the Enter from being passed on to the combo after the choice
            // is raised.
            if (e.KeyCode == Keys.Enter) { Choose(); e.Handled = e.SuppressKeyPress = true; }
        };
        // Suggest-and-append against the list items; the autocomplete settings are applied once the handle exists.
        _combo.HandleCreated += (_, _) => { _combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend; _combo.AutoCompleteSource = AutoCompleteSource.ListItems; };
    }

    private void Choose()
    {
        string id = _combo.Text.Trim();
        // Empty or whitespace-only text raises nothing.
        if (id.Length > 0) ProjectChosen?.Invoke(id);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Selected
    {
        // Returns the raw, untrimmed text.
        get { return _combo.Text; }
        set { _combo.Text = value; }
    }

    public void SetProjects(IReadOnlyList<string> ids)
    {
        string keep = _combo.Text;
        // BeginUpdate + Clear + AddRange once: individual Add calls would repaint - and flicker - per id.
        _combo.BeginUpdate();
        _combo.Items.Clear();
        _combo.Items.AddRange(ids.Cast<object>().ToArray());
        _combo.EndUpdate();
        // Text is kept only if it still matches a new id ignoring case, with its typed casing:
        // "Core" stays when the ids contain "core"; otherwise it is cleared.
        _combo.Text = ids.Any(i => string.Equals(i, keep, StringComparison.OrdinalIgnoreCase)) ? keep : "";
        // Disabled for an empty list, although Enter still raises ProjectChosen for typed text.
        _go.Enabled = ids.Count > 0;
    }
}
