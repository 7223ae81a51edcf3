/*
 * Event payload raised by browser API handlers: an event name plus optional JSON arguments, which
 * default to null, marked as valid for replay and service messaging.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using SelmeNexService.Contracts;

    public class ApiHandlerEventArgs : EventArgs, IValidReplayMessage, IValidServiceMessage
    {
        public ApiHandlerEventArgs(string eventName, string argsJson = null)
        {
            EventName = eventName;
            ArgsJson = argsJson;
        }

        public string EventName { get;  }

        public string ArgsJson { get; }
    }
}
