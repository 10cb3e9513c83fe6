namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// A problem reported for the workspace: an error or a warning, with its message.
/// </summary>
public sealed record WorkspaceProblem(bool IsError, string Message);
