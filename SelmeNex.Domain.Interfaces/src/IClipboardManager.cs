/*
 * Single operation that cleans the clipboard.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IClipboardManager
    {
        void Clean();
    }
}
