/*
 * Runs a delegate through the host's Invoke and returns its result as an object.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IKeyboardHost
    {
        object Invoke(Delegate d);
    }
}
