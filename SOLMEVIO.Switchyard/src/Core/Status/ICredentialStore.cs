/*
 * Gets, sets or clears one stored secret; CanWrite reports whether the store can be written.
 */
namespace SOLMEVIO.Switchyard.Core.Status;

public interface ICredentialStore
{
    string Description { get; }
    bool CanWrite { get; }
    Secret? Get();
    void Set(Secret secret);
    bool Clear();
}
