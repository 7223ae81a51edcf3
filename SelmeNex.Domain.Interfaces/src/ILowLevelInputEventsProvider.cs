/*
 * Raises separate events for low-level keyboard and mouse input, each with arguments that can
 * abort or proceed.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface ILowLevelInputEventsProvider
    {
        event EventHandler<ILowLevelKeyboardEventArgs> KeyboardEvent;

        event EventHandler<ILowLevelMouseEventArgs> MouseEvent;
    }
}
