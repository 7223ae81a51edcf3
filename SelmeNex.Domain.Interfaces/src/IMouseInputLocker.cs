/*
 * Declares mouse buttons and a locker with an Enabled switch that locks or unlocks one button per
 * call.
 */
namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Values run from 0 to 5 and are not bit flags, so buttons cannot be combined: Left | Right
    /// equals 3, which is Middle.
    /// </summary>
    public enum MouseButton
    {
        None = 0x0,
        Left = 0x1,
        Right = 0x2,
        Middle = 0x3,
        XButton1 = 0x4,
        XButton2 = 0x5,
    }

    public interface IMouseInputLocker
    {
        bool Enabled { get; set; }

        void LockMouseButton(MouseButton button);

        void UnlockMouseButton(MouseButton button);
    }
}
