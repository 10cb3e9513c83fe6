/*
 * Connects to a package feed and lists the version strings it holds for a package id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SOLMEVIO.Switchyard.Core.Status;

public interface IPackageFeed
{
    Task ConnectAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetVersionsAsync(string packageId, CancellationToken ct = default);
}
