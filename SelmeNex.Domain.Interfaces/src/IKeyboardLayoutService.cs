/*
 * Lists keyboard layouts, looks one up by id, and reads the current layout id. It tries to switch
 * layouts and reports success, and raises LayoutIdChanged with a layout id string.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IKeyboardLayoutService
    {
        event EventHandler<string> LayoutIdChanged;

        KeyboardLayout GetLayout(string layoutId);

        KeyboardLayout[] GetLayouts();

        string GetLayoutId();

        bool TrySetLayoutId(string layoutId);
    }
}
