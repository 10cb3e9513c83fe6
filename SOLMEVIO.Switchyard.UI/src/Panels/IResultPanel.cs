using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI.Panels;

/// <summary>A tab that shows part of a scan; MainForm hands every one the same result.</summary>
internal interface IResultPanel
{
    /// <summary>Fills the panel from <paramref name="r"/>; <c>null</c> clears it (no scan yet, or a cleared scan).</summary>
    void ShowResult(ScanResult? r);
}
