/*
 * Low-level mouse event data: event type, position, mouse data, flags, time and extra info,
 * abortable like keyboard events.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface ILowLevelMouseEventArgs : ILowLevelEventArgs
    {
        int Type { get; }

        long X { get; }

        long Y { get; }

        int MouseData { get; }

        int Flags { get; }

        int Time { get; }

        nuint ExtraInfo { get; }
    }
}
