/*
 * Bit flags for modifier keys stored in a byte, so they combine: Control | Shift is 5.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    [Flags]
    public enum KeyModifiers : byte
    {
        None = 0x0,
        Control = 0x1,
        Alt = 0x2,
        Shift = 0x4,
        Win = 0x8
    }
}
