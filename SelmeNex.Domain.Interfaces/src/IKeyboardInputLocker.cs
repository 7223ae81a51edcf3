/*
 * Keyboard locker with an Enabled switch; key combination sequences are locked or unlocked, passed
 * as a params array.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IKeyboardInputLocker
    {
        bool Enabled { get; set; }

        void LockKeyCombinationSequence(params KeyCombination[] sequence);

        void UnlockKeyCombinationSequence(params KeyCombination[] sequence);
    }
}
