/*
 * Applies one set of credentials to both the system web proxy object and the default web proxy in
 * a single chained assignment.
 */
using System.Net;

using SelmeNex.Domain.Interfaces;

using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIOAndHttpProxyAuthHandler : IRequireProxyCredentials
    {
        public void SetCredentials(ICredentials credentials)
        {
            WebRequest.GetSystemWebProxy().Credentials =
                WebRequest.DefaultWebProxy.Credentials = credentials;
        }
    }
}
