namespace SOLMEVIO.Switchyard.Core.Licensing;

/// <summary>
/// Thrown when a workspace grows past what the current tier allows.
/// </summary>
public sealed class LicenseLimitException : InvalidOperationException
{
    /// <summary>
    /// The message is shown to the user as it stands, so it should say what to do next.
    /// </summary>
    public LicenseLimitException(string message) : base(message) { }
}
