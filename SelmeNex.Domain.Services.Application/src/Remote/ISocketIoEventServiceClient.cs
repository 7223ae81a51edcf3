/*
 * Acknowledgement-based Socket.IO operations: handlers receive an IAck plus a dynamic payload, and
 * emits pass an IAck along with Id, Open and Disconnect.
 */
using System;
using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public interface ISocketIOEventServiceClient
    {
        string Id { get; }
        void On(string @event, Action<IAck, dynamic> toRun);
        void Emit(string eventString, IAck ack, params object[] args);
        void Disconnect();
        void Open();
    }
}
