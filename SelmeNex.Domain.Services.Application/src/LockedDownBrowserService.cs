using System;
using System.Reactive.Subjects;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
	/// <summary>
	/// Holds the browser's lock status; it starts unlocked and publishes every change.
	/// </summary>
	public class LockedDownBrowserService : ILockedDownBrowserService
	{
		private readonly BehaviorSubject<LockDownStatus> _status = new BehaviorSubject<LockDownStatus>(new LockDownStatus(false));

		public IObservable<LockDownStatus> Status => _status;

		public void SetStatus(LockDownStatus newStatus)
		{
			_status.OnNext(newStatus);
		}

		public LockDownStatus GetStatus()
		{
			return _status.Value;
		}
	}
}
