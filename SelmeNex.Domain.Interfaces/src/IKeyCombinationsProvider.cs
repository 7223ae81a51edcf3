/*
 * Raises KeyCombination events whose arguments can abort or proceed.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IKeyCombinationsProvider
    {
        event EventHandler<IKeyCombinationEventArgs> KeyCombination;
    }
}
