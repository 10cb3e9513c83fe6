/*
 * Fixed names the app uses for its title, product key, data and company folders, command-line
 * tool, token environment variable and credential-store target.
 */
namespace SOLMEVIO.Switchyard.Core;

public static class AppInfo
{
    public const string Name = "Switchyard";
    public const string ProductKey = "Switchyard";
    public const string ProgramDataFolder = "Switchyard";
    public const string CliName = "switchyard-cli";
    public const string CompanyFolder = "SOLMEVIO";
    public const string PatEnvironmentVariable = "AZDO_PAT";
    public const string CredentialTarget = "Switchyard/AzureDevOps";
}
