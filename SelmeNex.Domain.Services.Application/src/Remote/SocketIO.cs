/*
 * Wraps a Socket.IO client socket behind the app's socket interfaces, passing each call straight
 * through. The acknowledged On overload adapts the library's callback, which delivers the argument
 * before the ack, into a handler that takes the ack first.
 */
using SelmeNex.Domain.Interfaces.Remote;
using Quobject.EngineIoClientDotNet.ComponentEmitter;
using Quobject.SocketIoClientDotNet.Client;
using System;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIO : ISocketIO, ISocketIOEventServiceClient
    {
        private readonly Socket _socket;

        public SocketIO(Socket socket)
        {
            _socket = socket;
        }

        /// <summary>
        /// The null checks make Id null when there is no socket, manager or engine socket.
        /// </summary>
        public string Id => _socket?.Io()?.EngineSocket?.Id;

        public void On(string @event, Action toRun)
        {
            _socket.On(@event, toRun);
        }

        public void On(string @event, Action<object> toRun)
        {
            _socket.On(@event, toRun);
        }

        public void On(string @event, Action<IAck,object> toRun)
        {
            // AckAndParam receives the argument first, so the lambda swaps the order to match the
            // handler.
            _socket.On(@event, new AckAndParam((arg, ack) => toRun(ack, arg)));
        }

        public void Emit(string eventString, params object[] args)
        {
            _socket.Emit(eventString, args);
        }

        /// <summary>
        /// The ack is handed to the library, which invokes it when the other side acknowledges this
        /// emit.
        /// </summary>
        public void Emit(string eventString, IAck ack, params object[] args)
        {
            _socket.Emit(eventString, ack, args);
        }

        public void Disconnect()
        {
            _socket.Disconnect();
        }

        public void Connect()
        {
            _socket.Connect();
        }

        public void Open()
        {
            _socket.Open();
        }
    }
}
