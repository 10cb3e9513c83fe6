/*
 * Async, cancellable lookups of a target's last successful build on a branch, and of its run for a
 * commit.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SOLMEVIO.Switchyard.Core.Status;

public interface IBuildStatusProvider
{
    Task<BuildRecord?> GetLastSuccessfulBuildAsync(BuildTarget target, string branch, CancellationToken ct = default);
    Task<CommitRun> GetRunForCommitAsync(BuildTarget target, string commitSha, CancellationToken ct = default);
}
