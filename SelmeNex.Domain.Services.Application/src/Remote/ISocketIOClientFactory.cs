/*
 * Factory contract that builds an ISocketIO for a URL using the library's IO.Options.
 */
using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public interface ISocketIOClientFactory
    {
        ISocketIO Create(string url, IO.Options options);
    }
}
