using SOLMEVIO.Switchyard.Cli;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.Tests;

public class CliTests
{
    private static readonly CliServices Services = new()
    {
        Revalidate = () => Task.CompletedTask,
        Credentials = new ChainedCredentialStore(),
        ReadSecret = () => null,
    };

    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var (o, e) = (new StringWriter(), new StringWriter());
        var code = CliApp.Run(args, o, e, Services);
        return (code, o.ToString(), e.ToString());
    }

    private static (int Code, string Out, string Err) RunOn(Fleet fleet, params string[] args)
        => Run([.. args, "--no-settings", "--root", fleet.Root, "--prefix", "Acme.", "--out", Path.Combine(fleet.Root, "out")]);

    [Fact]
    public void Every_workspace_command_runs_on_the_fleet()
    {
        using var fleet = Fleet.Standard();
        Assert.Contains("Nodes: 7", RunOn(fleet, "scan").Out);
        Assert.Contains("Acme.Data", RunOn(fleet, "impact", "Acme.Core").Out);
        Assert.Contains("LoopA", RunOn(fleet, "order").Out);
        Assert.DoesNotContain("Acme.Web ", RunOn(fleet, "order", "--packages-only").Out);
        Assert.Contains("Placeholder", RunOn(fleet, "versions").Out);
        Assert.Contains("Acme.Orphan", RunOn(fleet, "unused").Out);
        Assert.Contains("Calc.Sub", RunOn(fleet, "api", "--undocumented").Out);
        Assert.True(File.Exists(Path.Combine(fleet.Root, "out", "Api", "Acme.Core.md")), "api writes Markdown");
        Assert.StartsWith("{", RunOn(fleet, "unused", "--json").Out);
        Assert.Equal(0, RunOn(fleet, "status", "--offline").Code);
    }

    [Fact]
    public void Secrets_exit_4_with_findings_and_0_when_clean()
    {
        using var fleet = Fleet.Standard();
        var found = RunOn(fleet, "secrets");
        Assert.Equal(4, found.Code);
        Assert.DoesNotContain("Xk29fLq7Tz81Wm", found.Out);
        Assert.Single(Directory.GetFiles(Path.Combine(fleet.Root, "out"), "*.md", SearchOption.AllDirectories));
        Assert.Equal(0, RunOn(fleet, "secrets", "--project", "Acme.Core").Code);
        Assert.Equal(2, RunOn(fleet, "secrets", "--no-secrets").Code);
    }

    [Fact]
    public void Exit_codes_for_usage_lookup_missing_roots_and_the_licence_cap()
    {
        using var fleet = Fleet.Standard();
        Assert.Equal(2, RunOn(fleet, "scan", "--bogus").Code);
        Assert.Equal(2, RunOn(fleet, "frobnicate").Code);
        Assert.Equal(2, RunOn(fleet, "impact").Code);
        Assert.Equal(3, RunOn(fleet, "impact", "Nope").Code);
        Assert.Equal(1, Run("scan", "--no-settings", "--root", Path.Combine(fleet.Root, "missing")).Code);
        Assert.Equal(1, Run("scan", "--settings", Path.Combine(fleet.Root, "missing.json")).Code);
        Assert.Equal(0, Run("--help").Code);
        Assert.StartsWith("switchyard-cli ", Run("--version").Out);

        for (int i = 0; i < 4; i++) fleet.Project($"extra/Extra{i}", Fleet.Csproj("", ""));
        var refused = RunOn(fleet, "scan");
        Assert.Equal((6, ""), (refused.Code, refused.Out));
        Assert.Contains("11 projects", refused.Err);
        var json = System.Text.Json.JsonDocument.Parse(RunOn(fleet, "scan", "--json").Out).RootElement;
        Assert.Equal(("license_limit", 11, 10), (json.GetProperty("error").GetString(), json.GetProperty("projectCount").GetInt32(), json.GetProperty("projectLimit").GetInt32()));
    }

    [Fact]
    public void License_and_auth_need_no_workspace_and_the_stand_in_refuses_activation()
    {
        Assert.Equal(0, Run("license", "status").Code);
        var activate = Run("license", "activate", "KEY-1234", "me@example.com");
        Assert.Equal(1, activate.Code);
        Assert.Contains("refuses", activate.Err);
        Assert.Equal(0, Run("auth", "status").Code);
    }
}
