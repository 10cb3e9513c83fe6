using System.Text;

namespace SOLMEVIO.Switchyard.Cli;

/// <summary>
/// The aligned table behind every CLI listing. Cells get no truncation or wrapping.
/// Embedded newlines flatten to spaces so one row is always one line.
/// </summary>
public sealed class TextTable
{
    private readonly string[] _headers;
    private readonly List<string[]> _rows;

    public TextTable(params string[] headers)
    {
        _headers = headers;
        _rows = new List<string[]>();
    }

    public int RowCount => _rows.Count;

    public TextTable Add(params string?[] cells)
    {
        // Rows always have exactly one cell per header: missing cells become empty and extra cells
        // are dropped.
        var row = new string[_headers.Length];
        for (int i = 0; i < row.Length; i++)
            row[i] = Clean(i < cells.Length ? cells[i] : null);
        _rows.Add(row);
        return this;
    }

    /// <summary>
    /// Null becomes empty; "a\r\nb" becomes "a  b", two spaces, so one row stays one line.
    /// </summary>
    private static string Clean(string? s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");

    /// <summary>Left-align strings, two spaces between columns, TrimEnd each line.</summary>
    public void WriteTo(TextWriter w, string indent = "")
    {
        var widths = _headers.Select(h => h.Length).ToArray();
        foreach (var row in _rows)
            for (int i = 0; i < row.Length; i++)
                widths[i] = Math.Max(widths[i], row[i].Length);

        string Line(IReadOnlyList<string> cells)
        {
            var sb = new StringBuilder(indent);
            for (int i = 0; i < cells.Count; i++)
                sb.Append(i == cells.Count - 1 ? cells[i] : cells[i].PadRight(widths[i] + 2));
            return sb.ToString().TrimEnd();
        }

        w.WriteLine(Line(_headers));
        // The dashed rule under each header matches the final column width, including widths
        // widened by longer cells.
        w.WriteLine(Line(widths.Select(n => new string('-', n)).ToList()));
        foreach (var row in _rows) w.WriteLine(Line(row));
    }
}
