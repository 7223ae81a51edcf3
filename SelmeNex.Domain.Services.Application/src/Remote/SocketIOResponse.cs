/*
 * Serves as the socket.io acknowledgement callback for one request, and turns the arguments of the
 * server's reply into the result of a task that the caller awaits.
 */
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using SelmeNex.Common.Analyser;
using SelmeNex.Domain.Interfaces;
using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIOResponse : IAck, IMapToExternalDependency
    {
        readonly TaskCompletionSource<object[]> _response;

        /// <summary> Task containing response from remote end. </summary>
        public Task<object[]> Task
        {
            get { return _response.Task; }
        }

        public SocketIOResponse()
        {
            _response = new TaskCompletionSource<object[]>();
        }

        public void Call(params object[] args)
        {
            Logger.LogDebug("GOT REPLY " + args.ToJson());
            // SetResult can run only once, so a second acknowledgement for the same instance
            // throws InvalidOperationException here.
            _response.SetResult(args);
        }
    }
}
