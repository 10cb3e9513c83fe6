using System.Globalization;
using SOLMEVIO.Switchyard.Core.Graph;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>One row of the left-hand project list.</summary>
/// <param name="Id">Canonical project identifier.</param>
/// <param name="Kind">The project's node kind.</param>
/// <param name="Dependents">How many other nodes depend on this one.</param>
/// <param name="Marks">Whether something that looks like a secret was found in this project's files.</param>
public sealed record ProjectListItem(string Id, NodeKind Kind, int Dependents, SecretMark Marks);

/// <summary>One group of rows, with a counter in its header.</summary>
public sealed record ProjectListGroup(string Title, IReadOnlyList<ProjectListItem> Items)
{
    /// <summary>The header text, for example <c>PROGRAMMER PROJECTS (7)</c>.</summary>
    public string Header => $"{Title.ToUpperInvariant()} ({Items.Count.ToString(CultureInfo.InvariantCulture)})";
}
