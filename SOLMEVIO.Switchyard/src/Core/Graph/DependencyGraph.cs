using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Core.Graph;

/// <summary>The walker's working map: projects as nodes, inter project references as edges.</summary>
public sealed class DependencyGraph
{
    private readonly Dictionary<string, ProjectNode> _byId;
    private readonly Dictionary<string, List<GraphEdge>> _deps;
    private readonly Dictionary<string, List<GraphEdge>> _dependents;
    private readonly Dictionary<string, int> _depth;

    internal DependencyGraph(List<ProjectNode> nodes, IReadOnlyList<ManualEdge> manualEdges, List<string> warnings)
    {
        Nodes = nodes;
        ManualEdges = manualEdges;
        Warnings = warnings;
        // Ids match without regard to case everywhere, so two ids differing only in case throw
        // here as duplicates.
        _byId = nodes.ToDictionary(n => n.Id, StringComparer.OrdinalIgnoreCase);
        _deps = nodes.ToDictionary(n => n.Id, _ => new List<GraphEdge>(), StringComparer.OrdinalIgnoreCase);
        _dependents = nodes.ToDictionary(n => n.Id, _ => new List<GraphEdge>(), StringComparer.OrdinalIgnoreCase);

        var edges = new List<GraphEdge>();
        foreach (var node in nodes)
        {
            foreach (var dep in node.Dependencies)
            {
                // A dependency with no resolved target project adds no edge, so it never counts
                // toward depth or cycles.
                if (dep.To is null) continue; // no target project: not an edge
                var edge = new GraphEdge(node.Id, dep.To, dep.Via, dep.Pin, dep.Floating);
                edges.Add(edge);
                _deps[node.Id].Add(edge);
                // This indexer throws when the target id is not one of the nodes, so every edge
                // target must be a scanned project.
                _dependents[dep.To].Add(edge);
            }
        }

        Edges = edges;
        (_depth, Cycles) = ComputeDepths();
    }

    /// <summary>Every project found under the configured roots.</summary>
    public IReadOnlyList<ProjectNode> Nodes { get; }

    /// <summary>Every resolved project to project reference, one per dependency.</summary>
    public IReadOnlyList<GraphEdge> Edges { get; }

    /// <summary>Edges declared in the settings because they are real but not visible in the files.</summary>
    public IReadOnlyList<ManualEdge> ManualEdges { get; }

    /// <summary>Parse skips and other scan notes.</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>Strongly connected groups that contain a cycle, each listed in id order.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Cycles { get; }

    public ProjectNode? TryGet(string id) => _byId.GetValueOrDefault(id);

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id; TryGet returns null instead.
    /// </summary>
    public ProjectNode Get(string id) => _byId[id];

    public IReadOnlyList<GraphEdge> DependenciesOf(string id) => _deps[id];

    public IReadOnlyList<GraphEdge> DependentsOf(string id) => _dependents[id];

    /// <summary>
    /// Length of the longest dependency chain below this project; zero for a leaf. Members of a
    /// cycle share a depth.
    /// </summary>
    public int DepthOf(string id) => _depth[id];

    /// <summary>
    /// Loose identifier for matching folder names and ids: dots and underscores dropped,
    /// lower cased. The single source of this normalization.
    /// </summary>
    public static string Normalize(string s) => (s ?? "").Replace(".", "").Replace("_", "").ToLowerInvariant();

    /// <summary>
    /// Exact id, then exact name or package id, then a loose match. Empty when nothing
    /// matches; several when the name is ambiguous.
    /// </summary>
    public IReadOnlyList<ProjectNode> Find(string query)
    {
        var q = query.Trim();
        // An id match wins outright, even when another project's name also equals the query.
        var exact = Nodes.Where(n => string.Equals(n.Id, q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count > 0) return exact;
        var named = Nodes.Where(n => string.Equals(n.Name, q, StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(n.PackageId, q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (named.Count > 0) return named;
        var nq = Normalize(q);
        // A query made only of dots, underscores or whitespace normalizes to empty and returns
        // nothing rather than every project with an empty loose key.
        return string.IsNullOrEmpty(nq)
            ? []
            : Nodes.Where(n => Normalize(n.Id) == nq || Normalize(n.Name) == nq || Normalize(n.PackageId) == nq).ToList();
    }

    // Strongly connected components by an iterative Tarjan walk, so a deep graph cannot overflow
    // the call stack. Components come out dependencies first; each one's depth is one more than
    // its deepest dependency outside itself, and those with more than one member are cycles.
    private (Dictionary<string, int>, IReadOnlyList<IReadOnlyList<string>>) ComputeDepths()
    {
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var low = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var onStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>();
        var components = new List<List<string>>();
        int serial = 0;

        foreach (var root in Nodes.Select(n => n.Id))
        {
            if (index.ContainsKey(root)) continue;
            var work = new Stack<(string node, int next)>();
            work.Push((root, 0));
            // Each node gets a discovery serial; low starts equal and drops when the walk reaches
            // an ancestor still on the stack.
            index[root] = low[root] = serial++;
            stack.Push(root);
            onStack.Add(root);
            while (work.Count > 0)
            {
                var (node, next) = work.Pop();
                var edges = _deps[node];
                // The frame holds the next edge to try, so re-pushing it with next + 1 resumes
                // that node after the child frame finishes.
                if (next < edges.Count)
                {
                    work.Push((node, next + 1));
                    var to = edges[next].To;
                    if (!index.ContainsKey(to))
                    {
                        index[to] = low[to] = serial++;
                        stack.Push(to);
                        onStack.Add(to);
                        work.Push((to, 0));
                    }
                    else if (onStack.Contains(to))
                    {
                        // An edge to a node already finished in another component is ignored,
                        // because that node is off the stack.
                        low[node] = Math.Min(low[node], index[to]);
                    }

                    continue;
                }

                // A node whose low still equals its own serial is the root of its component, and
                // everything above it on the stack belongs to it.
                if (low[node] == index[node])
                {
                    var component = new List<string>();
                    string popped;
                    do
                    {
                        popped = stack.Pop();
                        onStack.Remove(popped);
                        component.Add(popped);
                    } while (!string.Equals(popped, node, StringComparison.OrdinalIgnoreCase));

                    components.Add(component);
                }

                // After the child frame pops, the parent frame is on top, so the child's low is
                // passed up to it as a recursive return would.
                if (work.Count > 0)
                {
                    var parent = work.Peek().node;
                    low[parent] = Math.Min(low[parent], low[node]);
                }
            }
        }

        var compOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < components.Count; i++)
        {
            foreach (var id in components[i]) compOf[id] = i;
        }

        // Members only point at members of their own group or of groups already counted, so a
        // group's weight is one plus the heaviest outside group any member depends on.
        int[] compDepth = new int[components.Count];
        // Tarjan completes a component only after every component it reaches, so compDepth[other]
        // is always filled before it is read here. For example, A→B→C with no cycle gives C 0, B 1
        // and A 2.
        for (int c = 0; c < components.Count; c++)
        {
            int d = 0;
            foreach (var id in components[c])
            {
                foreach (var e in _deps[id])
                {
                    int other = compOf[e.To];
                    // Edges within the same component are skipped, so a cycle adds nothing to its
                    // own depth and all its members share one value.
                    if (other != c) d = Math.Max(d, 1 + compDepth[other]);
                }
            }

            compDepth[c] = d;
        }

        var depth = Nodes.ToDictionary(n => n.Id, n => compDepth[compOf[n.Id]], StringComparer.OrdinalIgnoreCase);
        // A single node with an edge to itself stays a one-member component, so it is not listed
        // as a cycle.
        var cycles = components.Where(c => c.Count > 1)
            .Select(c => (IReadOnlyList<string>)c.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList())
            .OrderBy(c => c[0], StringComparer.OrdinalIgnoreCase)
            .ToList();
        return (depth, cycles);
    }
}
