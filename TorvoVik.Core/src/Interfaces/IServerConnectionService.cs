/*
 * Url keys the record of the sent push token, and TellaroServerApi sends that token.
 */
using TorvoVik.Core.Server;

namespace TorvoVik.Core.Interfaces
{
    public interface IServerConnectionService
    {
        string Url { get; }
        IPersistentServerConnection Connection { get; }
        IEllebexServerApi TellaroServerApi();
    }
}
