/*
 * A WinForms panel that edits a workspace model one field at a time. The constructor builds a
 * three-column table of rows and hooks every editable control to Changed. It then calls Fill to
 * copy the model into the controls. Changed calls Commit, which copies every control back into the
 * model, then ShowProblems, which runs validation again, and then raises Edited. The _loading
 * flag, set only while Fill runs, keeps the events that filling raises from writing back into the
 * model. Save, Reload and Open all commit first, so the dirty check and the file both match the
 * screen.
 */
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

// The workspace/settings file: the same file the command line tool reads with `--settings <file>`.
// Every edit is applied to the model at once (a scan always uses what is on screen); Save writes
// the file through WorkspaceEditorModel.Save, Reload reads it again and throws away unsaved edits.
internal sealed class WorkspacePanel : UserControl
{
    /// <summary>
    /// Shared by every method: Commit overwrites its fields from the controls, Fill copies them
    /// back, and Save, Load and Validate run on it.
    /// </summary>
    private readonly WorkspaceEditorModel _model;
    private readonly TextBox _file;
    private readonly TextBox _roots, _prefixes, _packages, _excludes;
    private readonly CheckBox _produced;
    private readonly DataGridView _edges;
    private readonly TextBox _feed, _org, _project;
    private readonly TextBox _branch, _output;
    private readonly CheckBox _secrets;
    private readonly WrapLabel _problems;
    private readonly ToolTip _tips;
    /// <summary>
    /// True only inside Fill. Setting _roots.Text there raises TextChanged, and without this flag
    /// Commit would run while _prefixes still held old text, overwriting the model's freshly loaded
    /// prefixes with stale ones.
    /// </summary>
    private bool _loading;

    protected override void Dispose(bool disposing)
    {
        // The tooltip is not a child control, so disposing the panel's controls does not reach it;
        // it is disposed here instead.
        if (disposing)
            _tips.Dispose();
        base.Dispose(disposing);
    }

    // Any edit of a field, after it has been applied to the model.
    public event Action Edited;

    // The workspace file was read again (Reload or Open).
    public event Action Reloaded;

    public WorkspacePanel(WorkspaceEditorModel model)
    {
        _model = model;
        Dock = DockStyle.Fill;

        // The wanted line count goes into Tag because the font height is not settled yet;
        // SizeLineBoxes reads it later to set the height.
        TextBox Lines(int rows)
        {
            return new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
                                    WordWrap = false, Dock = DockStyle.Fill, MinimumSize = new Size(0, 1),
                                    Tag = rows };
        }
        // Read-only: the path changes only through Open, and Fill writes it.
        _file = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
        _roots = Lines(4);
        _prefixes = Lines(3);
        _packages = Lines(3);
        _excludes = Lines(4);
        _produced = new CheckBox { Text = "Packages built by the scanned projects count as internal", AutoSize = true };
        _edges = new DataGridView();
        _feed = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "https://pkgs.dev.azure.com/{org}/_packaging/{feed}/nuget/v3/index.json" };
        _org = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "the name in dev.azure.com/name" };
        _project = new TextBox { Dock = DockStyle.Fill };
        _branch = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "empty = the branch each repo has checked out" };
        _output = new TextBox { Dock = DockStyle.Fill, PlaceholderText = @"empty = %LOCALAPPDATA%\SOLMEVIO\Switchyard\out" };
        _secrets = new CheckBox { Text = "Scan for secrets (reads every source and config file of every project)", AutoSize = true };
        _problems = new WrapLabel { ForeColor = Color.DarkRed };
        _tips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300, ReshowDelay = 100, ShowAlways = true };

        _edges.AllowUserToAddRows = true;
        _edges.AllowUserToDeleteRows = true;
        _edges.RowHeadersVisible = false;
        _edges.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _edges.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _edges.BackgroundColor = SystemColors.Window;
        _edges.Dock = DockStyle.Fill;
        // The fill weights add up to 100, so each is that column's share of the grid width; the
        // minimum width is scaled for the screen DPI.
        foreach (var (header, weight) in new[] { ("From (project)", 25f), ("To (project)", 25f),
                                                 ("Kind", 12f), ("Note", 38f) })
            _edges.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = header, FillWeight = weight,
                MinimumWidth = Native.Dpi.Px(40), SortMode = DataGridViewColumnSortMode.NotSortable,
            });

        var layout = new TableLayoutPanel
        {
            // The table scrolls itself: Mono measures a focused field against the table, not the panel around it.
            Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 3, Padding = new Padding(4),
        };
        // Column 0 holds captions at their natural width, column 1 takes all remaining width for
        // the fields, and column 2 holds optional buttons.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        Button Btn(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            button.Click += click;
            return button;
        }

        // Hover help: a tooltip and the accessible description of the control.
        void Hint(Control control, string help)
        {
            // With no help text the control gets neither a tooltip nor an accessible description,
            // as for the intro line and the problems label.
            if (help == null)
                return;
            _tips.SetToolTip(control, WorkspaceHelp.Wrap(help, 76));
            control.AccessibleDescription = help;
        }

        // One row of the form: caption, field, optional button, optional grey hint line below.
        void Row(string caption, Control field, Control button = null, string hint = null, string help = null)
        {
            // RowCount++ yields the old count, so each call appends at the bottom and the order of
            // the Row calls is the order on screen.
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var label = new Label
            {
                Text = caption, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(3, 6, 8, 3),
            };
            layout.Controls.Add(label, 0, row);
            field.Margin = new Padding(3);
            layout.Controls.Add(field, 1, row);
            // A blank caption label gets no tooltip, so hovering the empty caption cell shows
            // nothing; the field itself still gets the help.
            if (caption.Length > 0)
                Hint(label, help);
            Hint(field, help);
            if (button != null)
            {
                button.Margin = new Padding(3);
                layout.Controls.Add(button, 2, row);
            }
            // The hint takes its own auto-sized row, in the field column only, so it sits under
            // the field rather than under the caption.
            if (hint != null)
            {
                int hintRow = layout.RowCount++;
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                var hintLabel = new Label
                {
                    Text = hint, AutoSize = true, ForeColor = SystemColors.GrayText,
                    Margin = new Padding(3, 0, 3, 6),
                };
                layout.Controls.Add(hintLabel, 1, hintRow);
            }
        }

        // Three buttons packed into one control so they fit the single button cell of the file
        // row.
        var filePanel = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = new Padding(0),
            Controls = { Btn("Open...", (_, _) => OpenFile()),
                         Btn("Save", (_, _) => SaveClicked()),
                         Btn("Reload", (_, _) => Reload()) },
        };
        Row("", new Label
        {
            Text = "Hover over any label or field to see what it is, what Switchyard uses it for " +
                   "and what happens when it is empty.",
            AutoSize = true, ForeColor = SystemColors.GrayText,
        });
        Row("Workspace file", _file, filePanel, null,
            WorkspaceHelp.File);

        Row("Root folders", _roots,
            Btn("Add folder...", (_, _) => AddFolder(_roots)),
            "One folder per line. Every subfolder is searched for project files.",
            WorkspaceHelp.Roots);
        Row("Internal prefixes", _prefixes, null,
            "A package id that starts with one of these (one per line, for example Contoso.) is an internal package.",
            WorkspaceHelp.Prefixes);
        Row("Internal package names", _packages, null,
            "Package ids that are internal without matching a prefix.",
            WorkspaceHelp.Packages);
        Row("", _produced, null,
            "Untick to count only the prefixes and names above.",
            WorkspaceHelp.Produced);
        Row("Excluded", _excludes, null,
            "One per line: a folder name, a project file name (*.Tests.csproj) or a path with a slash. * and ? work.",
            WorkspaceHelp.Excludes);
        // The grid is wrapped in a panel eight text lines high, which gives its auto-sized row a
        // height. Row puts the help on this wrapping panel, so the grid gets its own Hint below.
        var edgesPanel = new Panel { Dock = DockStyle.Fill, Height = Font.Height * 8 };
        edgesPanel.Controls.Add(_edges);
        Row("Manual edges", edgesPanel, null,
            "Links that are not package references (an HTTP call, a queue ...). " +
            "Shown next to the impact of either end; they never change the build order.",
            WorkspaceHelp.Edges);
        Hint(_edges, WorkspaceHelp.Edges);
        Row("Feed URL", _feed, null,
            "The NuGet v3 service index of your package feed. No user name or token in it. Used by Needs update only.",
            WorkspaceHelp.Feed);
        Row("Azure DevOps organization", _org, null,
            "Used by Needs update to find each project's last successful build. Empty = no build lookups.",
            WorkspaceHelp.Organization);
        Row("Azure DevOps project", _project, null,
            "Usually empty: the project is read from each repository's git origin.",
            WorkspaceHelp.Project);
        Row("Branch", _branch, null,
            "Which branch's last successful build counts as the last release.",
            WorkspaceHelp.Branch);
        Row("Output folder", _output, Btn("Browse...", (_, _) => BrowseOutput()), "Where exported reports go.",
            WorkspaceHelp.Output);
        Row("", _secrets, null,
            "Findings show file, line and rule, never the secret value.",
            WorkspaceHelp.Secrets);
        // Last row, with no caption and no help; ShowProblems sets its text and colour.
        Row("", _problems);

        Controls.Add(layout);

        // Every editable control ends in Changed; _file is left out because it is read-only.
        foreach (var box in new[] { _roots, _prefixes, _packages, _excludes, _feed, _org, _project, _branch, _output })
            box.TextChanged += (_, _) => Changed();
        foreach (var box in new[] { _produced, _secrets })
            box.CheckedChanged += (_, _) => Changed();
        // CellValueChanged covers typed edits, including the first value typed into the new row;
        // RowsRemoved covers deleted rows.
        _edges.CellValueChanged += (_, _) => Changed();
        _edges.RowsRemoved += (_, _) => Changed();

        // Runs after the handlers are attached; _loading keeps them from committing while the
        // controls are filled.
        Fill();

        // Adds the chosen folder as a new line of the root list.
        void AddFolder(TextBox target)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose a folder that contains your cloned repositories.",
            };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                return;
            // Parse, append, join: a box with one folder line plus the chosen folder becomes two
            // lines. Setting Text then raises TextChanged, so the new root reaches the model
            // through Changed.
            var lines = WorkspaceEditorModel.ParseLines(target.Text);
            lines.Add(dialog.SelectedPath);
            target.Text = WorkspaceEditorModel.JoinLines(lines);
        }

        void BrowseOutput()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose the folder for exported reports.",
            };
            // On cancel the field keeps its value; an accepted folder reaches the model through
            // TextChanged.
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                _output.Text = dialog.SelectedPath;
        }

        void SaveClicked()
        {
            // Commit first, so the saved file matches the screen. ShowProblems runs before the
            // save, so the list is current even if the save throws.
            Commit();
            ShowProblems();
            try
            {
                // Only the three caught exception types become a warning box; any other exception
                // propagates. Edited is raised only after a successful save.
                _model.Save();
                Edited?.Invoke();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(FindForm(), ex.Message, UiInfo.Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void Reload()
        {
            // ConfirmDiscard commits before asking, so the dirty check sees edits still in the
            // fields.
            if (!ConfirmDiscard())
                return;
            try
            {
                // Only InvalidDataException is caught; the fields are then not refilled and no
                // event is raised.
                _model.Load();
            }
            catch (InvalidDataException ex)
            {
                MessageBox.Show(FindForm(), ex.Message, UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Fill first so the controls show the loaded file, then Reloaded, then Edited.
            Fill();
            Reloaded?.Invoke();
            Edited?.Invoke();
        }
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The line boxes' heights depend on font height, so they are recomputed when the font
        // changes and when the handle exists.
        SizeLineBoxes();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        SizeLineBoxes();
    }

    // The multi-line boxes are as tall as the number of lines kept in their Tag, plus one.
    private void SizeLineBoxes()
    {
        foreach (var box in new[] { _roots, _prefixes, _packages, _excludes })
            box.Height = box.Font.Height * ((int)box.Tag + 1);
    }

    // Saves without ever showing a message box: returns whether the write succeeded and,
    // when it did not, the message.
    public bool TrySave(out string error)
    {
        // Unlike SaveClicked, this path does not refresh the problems label.
        error = null;
        Commit();
        try
        {
            _model.Save();
            Edited?.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    // Switches to another workspace file; the previous path stays when the file cannot be read.
    private void OpenFile()
    {
        // CheckFileExists makes the dialog itself reject names of files that do not exist.
        using var dialog = new OpenFileDialog
        {
            Title = "Open a workspace file",
            Filter = "Workspace files (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        // Asked only after a file was chosen, so cancelling the dialog never prompts about unsaved
        // edits.
        if (!ConfirmDiscard())
            return;
        var previous = _model.Path;
        // Path is set before Load and restored on failure, so a file that cannot be read leaves
        // the panel on the old path, with the fields not refilled.
        _model.Path = dialog.FileName;
        try
        {
            _model.Load();
        }
        catch (InvalidDataException ex)
        {
            _model.Path = previous;
            MessageBox.Show(FindForm(), ex.Message, UiInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Fill();
        Reloaded?.Invoke();
        Edited?.Invoke();
    }

    // True when there is nothing unsaved or the user agrees to throw it away.
    private bool ConfirmDiscard()
    {
        Commit();
        // Commit first so IsDirty compares what is on screen; with no changes no box is shown.
        return !_model.IsDirty
            || MessageBox.Show(FindForm(), "Discard your unsaved changes to the workspace?", UiInfo.Name,
                   MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    // A field was edited: apply it to the model, show the problems, tell the window.
    private void Changed()
    {
        // Edits raised by Fill itself are ignored here; see _loading.
        if (_loading)
            return;
        Commit();
        ShowProblems();
        Edited?.Invoke();
    }

    /// <summary>
    /// Public, so callers can push the on-screen values into the model before using it; every model
    /// field is overwritten, none are merged.
    /// </summary>
    public void Commit()
    {
        _model.Roots = WorkspaceEditorModel.ParseLines(_roots.Text);
        _model.InternalPrefixes = WorkspaceEditorModel.ParseLines(_prefixes.Text);
        _model.InternalPackages = WorkspaceEditorModel.ParseLines(_packages.Text);
        _model.ExcludePatterns = WorkspaceEditorModel.ParseLines(_excludes.Text);
        _model.ProducedPackagesAreInternal = _produced.Checked;
        _model.FeedUrl = _feed.Text;
        _model.Organization = _org.Text;
        _model.Project = _project.Text;
        _model.Branch = _branch.Text;
        _model.OutputDir = _output.Text;
        _model.ScanForSecrets = _secrets.Checked;
        // The placeholder row that AllowUserToAddRows keeps at the bottom is skipped, so an empty
        // trailing row never becomes an edge.
        _model.ManualEdges = _edges.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => new ManualEdgeRow
            {
                From = Cell(r, 0), To = Cell(r, 1), Kind = Cell(r, 2), Note = Cell(r, 3),
            })
            .ToList();
    }

    /// <summary>
    /// An empty cell has a null Value and becomes "", so edges never carry null strings.
    /// </summary>
    private static string Cell(DataGridViewRow r, int i) => r.Cells[i].Value?.ToString() ?? "";

    // Rows for a fresh or reloaded workspace: fields and grids only, no save, no event.
    public void Fill()
    {
        _loading = true;
        try
        {
            _file.Text = _model.Path;
            _roots.Text = WorkspaceEditorModel.JoinLines(_model.Roots);
            _prefixes.Text = WorkspaceEditorModel.JoinLines(_model.InternalPrefixes);
            _packages.Text = WorkspaceEditorModel.JoinLines(_model.InternalPackages);
            _excludes.Text = WorkspaceEditorModel.JoinLines(_model.ExcludePatterns);
            _produced.Checked = _model.ProducedPackagesAreInternal;
            _feed.Text = _model.FeedUrl;
            _org.Text = _model.Organization;
            _project.Text = _model.Project;
            _branch.Text = _model.Branch;
            _output.Text = _model.OutputDir;
            _secrets.Checked = _model.ScanForSecrets;
            // Rows.Clear raises RowsRemoved, which Changed ignores while _loading is set.
            _edges.Rows.Clear();
            foreach (var e in _model.ManualEdges)
                _edges.Rows.Add(e.From, e.To, e.Kind, e.Note);
        }
        finally
        {
            _loading = false;
        }
        // Runs after the flag is cleared so the problems shown are those of the freshly loaded
        // model.
        ShowProblems();
    }

    // Validates the model; one line per problem, red when any is an error.
    public void ShowProblems()
    {
        var problems = _model.Validate();
        // One error makes the whole label dark red; with only notes it takes a different colour.
        // Each line is prefixed Error or Note by its own kind.
        _problems.ForeColor = problems.Any(x => x.IsError) ? Color.DarkRed : Color.FromArgb(0x96, 0x5a, 0x00);
        _problems.Text = string.Join(Environment.NewLine,
            problems.Select(x => (x.IsError ? "Error: " : "Note: ") + x.Message));
    }
}
