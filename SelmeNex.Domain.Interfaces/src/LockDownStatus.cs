/*
 * Lockdown flag wrapper; IsLocked is set only in the constructor because its setter is private.
 */
namespace SelmeNex.Domain.Interfaces
{
    public class LockDownStatus
    {
        public LockDownStatus(bool isLocked)
        {
            IsLocked = isLocked;
        }

        public bool IsLocked { get; private set; }
    }
}
