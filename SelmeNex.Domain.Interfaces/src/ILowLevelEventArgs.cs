/*
 * Base for low-level input events, which a handler aborts or lets proceed.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface ILowLevelEventArgs
    {
        void Abort();

        void Proceed();
    }
}
