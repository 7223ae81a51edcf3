/*
 * Low-level keyboard event data: the event type plus key code, scan code, flags, time and extra
 * info, as in a Windows low-level keyboard hook record.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface ILowLevelKeyboardEventArgs : ILowLevelEventArgs
    {
        int Type { get; }

        uint KeyCode { get; }

        uint ScanCode { get; }

        uint Flags { get; }

        uint Time { get; }

        nuint ExtraInfo { get; }
    }
}
