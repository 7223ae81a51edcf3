using SelmeNex.Domain.Interfaces.Remote;

using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIOClientFactory : ISocketIOClientFactory
    {
        /// <summary>
        /// Each call opens a new socket for the url and options, wrapped to fit ISocketIO.
        /// </summary>
        public ISocketIO Create(string url, Quobject.SocketIoClientDotNet.Client.IO.Options options)
        {
            var iosocket = Quobject.SocketIoClientDotNet.Client.IO.Socket(url, options);
            return new SocketIO(iosocket);
        }
    }
}
