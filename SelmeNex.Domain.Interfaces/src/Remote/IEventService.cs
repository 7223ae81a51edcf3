/*
 * Filters incoming events by name as an observable stream, and Ask returns a task of result values
 * for an event name and data.
 */
using System;
using System.Threading.Tasks;

#pragma warning disable 618

namespace SelmeNex.Domain.Interfaces.Remote
{

    public interface IEventService : IDisposable
    {
        IObservable<IEvent> Where(string @event);

        Task<object[]> Ask(string @event, params object[] data);
    }
}
