/*
 * Represents a received event: its type, its payload and a callback for replying to the sender.
 * Each instance gets a new GUID as its Id when constructed, so two events with identical content
 * still differ. Ack passes its arguments straight to that reply callback.
 */
using System;

using SelmeNex.Domain.Interfaces.Remote;

using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIoEvent : IEvent
    {
        readonly IAck _ack;

        public string Type { get; }
        public object Data { get; }
        public string Id { get; }

        public SocketIoEvent(string type, object data, IAck ack)
        {
            Id = Guid.NewGuid()
                     .ToString();
            Data = data;
            Type = type;
            _ack = ack;
        }

        public void Ack(params object[] objs)
        {
            _ack.Call(objs);
        }
    }
}
