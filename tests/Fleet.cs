using SOLMEVIO.Switchyard.Core.Settings;

namespace SOLMEVIO.Switchyard.Tests;

/// <summary>A small tree of repositories with .csproj files, written to a temporary folder.</summary>
public sealed class Fleet : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("switchyard-").FullName;

    /// <summary>Seven projects: two packages in a chain, a placeholder version, an app with an in-solution
    /// library, a package nothing references and a project-reference loop; a password in the app's code.</summary>
    public static Fleet Standard()
    {
        var f = new Fleet();
        f.Project("acme-core/src/Acme.Core", Package("Acme.Core", "1.2.0"),
            """
            namespace Acme.Core;
            /// <summary>Adds numbers.</summary>
            public static class Calc
            {
                /// <summary>The sum.</summary>
                public static int Add(int a, int b) => a + b;
                public static int Sub(int a, int b) => a - b;
            }
            """);
        f.Project("acme-data/src/Acme.Data", Package("Acme.Data", "0.0.0", Ref("Acme.Core", "1.1.0")));
        f.Project("acme-web/src/Acme.Web", Csproj("<OutputType>Exe</OutputType>",
                Ref("Acme.Data", "1.0.0") + Ref("Acme.Core", "1.2.0") + ProjRef("../Acme.Web.Shared/Acme.Web.Shared.csproj")),
            """
            class Settings { const string DbPassword = "Xk29fLq7Tz81Wm"; }
            """);
        f.Project("acme-web/src/Acme.Web.Shared", Csproj("", ""));
        f.Project("acme-tools/Acme.Orphan", Package("Acme.Orphan", "2.0.0"));
        f.Project("acme-loop/LoopA", Csproj("<OutputType>Exe</OutputType>", ProjRef("../LoopB/LoopB.csproj")));
        f.Project("acme-loop/LoopB", Csproj("", ProjRef("../LoopA/LoopA.csproj")));
        return f;
    }

    public WorkspaceSettings Settings() => new() { Roots = [Root], InternalPrefixes = ["Acme."] };

    public void Project(string dir, string csproj, string? code = null)
    {
        var full = Path.Combine(Root, dir);
        Directory.CreateDirectory(full);
        File.WriteAllText(Path.Combine(full, Path.GetFileName(dir) + ".csproj"), csproj);
        if (code is not null) File.WriteAllText(Path.Combine(full, "Code.cs"), code);
    }

    public static string Package(string id, string version, string items = "")
        => Csproj($"<PackageId>{id}</PackageId><Version>{version}</Version>", items);

    public static string Ref(string id, string version) => $"""<PackageReference Include="{id}" Version="{version}" />""";

    public static string ProjRef(string path) => $"""<ProjectReference Include="{path}" />""";

    public static string Csproj(string props, string items)
        => $"""<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net8.0</TargetFramework>{props}</PropertyGroup><ItemGroup>{items}</ItemGroup></Project>""";

    public void Dispose() => Directory.Delete(Root, true);
}
