/*
 * Git queries on a repository directory. They cover branch and remote, uncommitted and unpushed
 * counts under a relative path, tag existence, commits since a tag or commit, and the nearest
 * version tag. A tag fetch takes an optional token; most counts and strings are nullable.
 */
namespace SOLMEVIO.Switchyard.Core.Status;

public interface IGitInspector
{
    bool IsRepository(string repoDir);
    string? CurrentBranch(string repoDir);
    string? RemoteUrl(string repoDir);
    bool HasRemoteBranch(string repoDir, string branch);
    int? CountUncommitted(string repoDir, string relPath);
    int? CountUnpushed(string repoDir, string branch, string relPath);
    bool TagExists(string repoDir, string tag);
    int? CommitsSinceTag(string repoDir, string tag, string relPath);
    int? CommitsSinceCommit(string repoDir, string sha, string relPath);
    string? NearestVersionTag(string repoDir);
    GitFetchResult FetchTags(string repoDir, Secret? token);
}
