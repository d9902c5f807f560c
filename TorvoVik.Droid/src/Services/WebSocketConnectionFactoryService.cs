/*
 * Creates a new WebSocketConnection for the given URL on each call, caching or sharing nothing.
 */
using TorvoVik.Core.Interfaces;
using TorvoVik.Droid.Net;

namespace TorvoVik.Droid.Services
{
    public class WebSocketConnectionFactoryService : IWebSocketConnectionFactoryService
    {
        public IWebSocketConnection CreateFor(string url)
        {
            return new WebSocketConnection(url);
        }
    }
}
