/*
 * Build-run outcomes, and the per-project status verdict: ok, release, update or cascade.
 */
namespace SOLMEVIO.Switchyard.Core.Status;

public enum RunState
{
    NotFound,
    InProgress,
    Succeeded,
    PartiallySucceeded,
    Failed,
    Canceled,
    Unknown,
}

public enum StatusState
{
    Ok,
    Release,
    Update,
    Cascade,
}
