/*
 * Creates an IWebSocketConnection for a url; the connection is IDisposable.
 */
namespace TorvoVik.Core.Interfaces
{
    public interface IWebSocketConnectionFactoryService
    {
        IWebSocketConnection CreateFor(string url);
    }
}
