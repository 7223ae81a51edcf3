/*
 * Opens a Socket.IO connection for the URL and options and wraps the raw socket in the SocketIO
 * adapter.
 */
using SelmeNex.Domain.Interfaces.Remote;

using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIOClientFactory : ISocketIOClientFactory
    {
        public ISocketIO Create(string url, IO.Options options)
        {
            return new SocketIO(IO.Socket(url, options));
        }
    }
}
