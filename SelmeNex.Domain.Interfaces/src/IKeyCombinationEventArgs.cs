/*
 * Event data for a detected key combination, which the handler either aborts or lets proceed.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IKeyCombinationEventArgs
    {
        KeyCombination Combination { get; }
        void Abort();
        void Proceed();
    }
}
