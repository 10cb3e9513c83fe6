/*
 * Keeps a full row list and derives a filtered, naturally sorted view from it, rebuilding that
 * view and raising Changed whenever the rows, the filter text or the sort column change. Filtering
 * keeps rows in which every whitespace-separated term appears, case-insensitively, in some cell.
 * Sorting orders rows by one column's text using NaturalComparer. Rows can be exported as CSV or
 * as tab-separated clipboard text, with cells missing from short rows written as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SOLMEVIO.Switchyard.ViewModels;

public sealed record TableColumn(string Header, double Weight = 1, bool Numeric = false);

public sealed record TableRow(string[] Cells, object? Tag = null);

/// <summary>Sortable, filterable table model. GUI-framework agnostic; the view is rebuilt on every change.</summary>
public sealed class TableModel
{
    private List<TableRow> _all = new();
    private List<TableRow> _view = new();
    private string _filter = "";
    private int _sortColumn = -1;
    private bool _descending;

    public TableModel(IReadOnlyList<TableColumn> columns) => Columns = columns;

    public IReadOnlyList<TableColumn> Columns { get; }
    public int TotalCount => _all.Count;
    public IReadOnlyList<TableRow> View => _view;
    public int SortColumn => _sortColumn;
    public bool SortDescending => _descending;
    public event Action? Changed;

    public string Filter
    {
        get => _filter;
        set
        {
            value ??= "";
            // An unchanged value returns early, so reassigning the same filter raises no Changed
            // event.
            if (value == _filter) return;
            _filter = value;
            Rebuild();
        }
    }

    public void SetRows(IEnumerable<TableRow> rows)
    {
        _all = rows.ToList();
        Rebuild();
    }

    public void SortBy(int column)
    {
        if (column < 0 || column >= Columns.Count) return;
        // Choosing the current sort column again flips its direction, while a new column starts
        // ascending. Out-of-range indices are ignored and trigger no rebuild.
        if (column == _sortColumn) _descending = !_descending;
        else { _sortColumn = column; _descending = false; }
        Rebuild();
    }

    public void ClearSort() { _sortColumn = -1; _descending = false; Rebuild(); }

    private void Rebuild()
    {
        IEnumerable<TableRow> q = _all;
        var terms = _filter.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length > 0)
            q = q.Where(r => terms.All(t => r.Cells.Any(c => c.Contains(t, StringComparison.OrdinalIgnoreCase))));
        var list = q.ToList();
        if (_sortColumn >= 0)
        {
            int col = _sortColumn;
            var cmp = Comparer<string>.Create((a, b) => NaturalComparer.Compare(a, b));
            // OrderBy and OrderByDescending are stable, so rows with equal keys keep their
            // filtered order.
            list = _descending
                ? list.OrderByDescending(r => Cell(r, col), cmp).ToList()
                : list.OrderBy(r => Cell(r, col), cmp).ToList();
        }
        _view = list;
        Changed?.Invoke();
    }

    /// <summary>
    /// Rows shorter than Columns yield "" for the missing cells, and "" sorts before any non-empty
    /// text.
    /// </summary>
    private static string Cell(TableRow r, int col) => col < r.Cells.Length ? r.Cells[col] : "";

    public string ToCsv(IEnumerable<TableRow>? rows = null)
    {
        var b = new StringBuilder();
        b.Append(string.Join(",", Columns.Select(c => CsvCell(c.Header)))).Append("\r\n");
        // With no rows passed, the current filtered and sorted view is exported.
        foreach (var r in rows ?? _view)
            b.Append(string.Join(",", Columns.Select((_, i) => CsvCell(Cell(r, i))))).Append("\r\n");
        return b.ToString();
    }

    public string ToClipboardText(IEnumerable<TableRow> rows, bool withHeader = true)
    {
        var b = new StringBuilder();
        if (withHeader)
            b.Append(string.Join("\t", Columns.Select(c => c.Header))).Append("\r\n");
        foreach (var r in rows)
            b.Append(string.Join("\t", Columns.Select((_, i) => Cell(r, i).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')))).Append("\r\n");
        return b.ToString();
    }

    private static string CsvCell(string s)
    {
        s ??= "";
        // Neutralize spreadsheet formula injection (CWE-1236): a leading formula character becomes text in Excel.
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r'
            && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            s = "'" + s;
        // Fields containing a comma, a quote or a line break are wrapped in quotes with inner
        // quotes doubled, so a"b becomes "a""b".
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}

/// <summary>Case-insensitive comparison with numeric runs compared by value (1 &lt; 9 &lt; 10).</summary>
public static class NaturalComparer
{
    /// <summary>
    /// Digit runs are compared after leading zeros are stripped: a shorter run is smaller, and
    /// equal-length runs compare ordinally. So "file9" sorts before "file10", and "007" ties with
    /// "7". Other characters compare by their upper-invariant code.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int ei = i, ej = j;
                while (ei < a.Length && char.IsDigit(a[ei])) ei++;
                while (ej < b.Length && char.IsDigit(b[ej])) ej++;
                var da = a[i..ei].TrimStart('0'); var db = b[j..ej].TrimStart('0');
                if (da.Length != db.Length) return da.Length.CompareTo(db.Length);
                int c = string.CompareOrdinal(da, db);
                if (c != 0) return c > 0 ? 1 : -1;
                i = ei; j = ej;
            }
            else
            {
                int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c > 0 ? 1 : -1;
                i++; j++;
            }
        }
        // When every compared position is equal, the string with fewer characters left sorts
        // first.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
