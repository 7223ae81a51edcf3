/*
 * Socket.IO client contract that adds plain event handlers, emit without acknowledgement, and
 * Connect to the acknowledgement-based members.
 */
using System;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public interface ISocketIO : ISocketIOEventServiceClient
    {
        void On(string @event, Action toRun);
        void On(string @event, Action<object> toRun);
        void Emit(string eventString, params object[] args);
        void Connect();
    }
}
