/*
 * The follow-up step to take: republish, rebuild with the solution, or rebuild and deploy.
 */
namespace SOLMEVIO.Switchyard.Core.Analysis;

public enum NextAction
{
    Republish,
    RebuildWithSolution,
    RebuildAndDeploy,
}
