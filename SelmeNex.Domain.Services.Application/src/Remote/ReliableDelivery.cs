/*
 * Keeps items that are waiting for a reply in a dictionary keyed by an id taken from each item, so
 * a later reply can fetch and remove its item by id. A two-minute timer, started in the
 * constructor, logs how many items are still outstanding.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Services.Application.Remote {

    public class ReliableDelivery<T>
    {
        private readonly Func<T, string> _idSelector;
        public IDictionary<string,T> Tracking { get; }

        public ReliableDelivery(Func<T, string> idSelector)
        {
            Tracking = new Dictionary<string, T>();
            _idSelector = idSelector;

            Observable.Timer(DateTimeOffset.Now, TimeSpan.FromMinutes(2)).Subscribe(_ => {
                if(Tracking.Count > 0) Logger.LogDebug($"Outstanding requests {Tracking.Count} ", nameof(ReliableDelivery<T>));
            });
        }

        public T Track(T something)
        {
            // Dictionary.Add throws if an item with the same id is already tracked.
            Tracking.Add(_idSelector(something),something);
            return something;
        }

        public T UnTrack(string id)
        {
            // The indexer throws KeyNotFoundException for an unknown id, so nothing is removed in
            // that case.
            var found = Tracking[id];
            Tracking.Remove(id);
            return found;
        }
    }
}
