/*
 * Adapts a callback that takes event arguments plus an acknowledgement into a Socket.IO listener.
 * Call passes the last argument as the IAck and the rest as the payload, so with no arguments Last
 * throws. Each instance takes its id from a static counter, and CompareTo orders listeners by
 * those ids.
 */
using System;
using System.Linq;
using Quobject.EngineIoClientDotNet.ComponentEmitter;
using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class AckAndParam : IListener, IComparable<IListener>
    {
        private static int id_counter = 0;
        private int Id;
        private readonly Action<object[], IAck> fn;

        public AckAndParam(Action<object[], IAck> fn)
        {
            this.fn = fn;
            Id = id_counter++;
        }
        public void Call(params object[] args)
        {
            fn(args.Take(args.Length - 1).ToArray(), (IAck)args.Last());
        }
        public int CompareTo(IListener other)
        {
            return GetId().CompareTo(other.GetId());
        }
        public int GetId()
        {
            return Id;
        }
    }
}
