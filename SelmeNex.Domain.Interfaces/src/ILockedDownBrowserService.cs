/*
 * Holds the lockdown status, which can be set, read directly or watched as an observable stream.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface ILockedDownBrowserService
    {
        void SetStatus(LockDownStatus newStatus);
        LockDownStatus GetStatus();
        IObservable<LockDownStatus> Status { get; }
    }
}
