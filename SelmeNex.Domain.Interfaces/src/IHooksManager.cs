/*
 * Switches hooks on or off through a single Toggle flag.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IHooksManager
    {
        void Toggle(bool active);
    }
}
