/*
 * Returns the current configuration; the type parameter is covariant, so a provider of a derived
 * config also serves as a provider of its base.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IAppConfigProvider<out T>
    {
        T Get();
    }
}
