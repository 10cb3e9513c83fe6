using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SOLMEVIO.Switchyard.UI.Theming;

namespace SOLMEVIO.Switchyard.UI;

// The two WinForms members that .NET 6 and later have and net48 lacks, with the same call shape,
// so the call sites stay as they are.

/// <summary>On .NET 6 and later the WinForms SDK generates this class; net48 gets it here.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// <c>TextBox.PlaceholderText</c>: grey text shown while the box is empty and has no focus. On
/// Windows the edit control's own cue banner (EM_SETCUEBANNER) shows it; Mono's managed TextBox
/// has none, so there a grey label inside the box shows it.
/// </summary>
internal static class TextBoxPlaceholder
{
    private static readonly ConditionalWeakTable<TextBox, Hint> Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set => Hints.GetValue(box, b => new Hint(b)).Text = value ?? "";
        }
    }

    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;

    private sealed class Hint
    {
        private readonly TextBox _box;
        private readonly Label? _label;
        private string _text = "";

        public Hint(TextBox box)
        {
            _box = box;
            if (OnMono)
            {
                // The label inherits the box's font and background; clicking it gives the box the focus.
                _label = new Label { AutoSize = false, UseMnemonic = false, Cursor = Cursors.IBeam, Location = new Point(1, 1) };
                _label.Click += (_, _) => box.Focus();
                box.Controls.Add(_label);
                box.TextChanged += (_, _) => Update();
                box.GotFocus += (_, _) => Update();
                box.LostFocus += (_, _) => Update();
                box.Resize += (_, _) => Update();
                box.ForeColorChanged += (_, _) => Update();
                box.BackColorChanged += (_, _) => Update();
            }
            else
            {
                // The banner lives in the native control, so a recreated handle needs it again.
                box.HandleCreated += (_, _) => Update();
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                Update();
            }
        }

        private void Update()
        {
            if (_label is null)
            {
                if (_box.IsHandleCreated) SendMessage(_box.Handle, EM_SETCUEBANNER, IntPtr.Zero, _text);
                return;
            }
            _label.Text = _text;
            _label.Size = new Size(Math.Max(1, _box.ClientSize.Width - 2), Math.Max(1, _box.ClientSize.Height - 2));
            _label.ForeColor = ThemeManager.Mix(_box.ForeColor, _box.BackColor, 0.5f);
            _label.Visible = _text.Length > 0 && _box.TextLength == 0 && !_box.Focused;
        }
    }
}
