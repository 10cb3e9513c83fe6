namespace SOLMEVIO.Switchyard.Core.Secrets;

/// <summary>Plain-English text for each rule id <see cref="SecretScanner"/> reports.</summary>
public static class SecretRules
{
    /// <summary>An unknown rule id is returned as it is.</summary>
    public static string Describe(string rule) => rule switch
    {
        "hardcoded-secret" => "a secret-looking value is assigned to a secret-named identifier in code",
        "connection-string-password" => "a connection string carries a password inline",
        "private-key-block" => "a private key block is embedded in the file",
        "secret-in-comment" => "a comment holds a secret-looking value (commented-out code still exposes it)",
        "config-file-secret" => "a committed config file holds a secret value",
        "reads-secret-file" => "the code reads a key, certificate or secret file that must ship with it",
        "key-file-in-folder" => "a key or certificate file is stored with the source",
        _ => rule,
    };
}
