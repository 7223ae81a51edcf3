using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace SelmeNex.Common
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// string.Contains with a comparison, which .NET Framework lacks.
        /// </summary>
        public static bool Contains(this string value, string part, StringComparison comparison)
        {
            return value.IndexOf(part, comparison) >= 0;
        }
    }

    public static class DisposableExtensions
    {
        /// <summary>
        /// Adds the resource to the list that disposes it later, and returns the resource.
        /// </summary>
        public static T DisposedBy<T>(this T resource, ICollection<IDisposable> owner) where T : IDisposable
        {
            owner.Add(resource);
            return resource;
        }

        /// <summary>
        /// Hands the resource to an owner that collects disposables (a CompositeDisposable); any
        /// other owner, such as Disposable.Empty, does not take it.
        /// </summary>
        public static T DisposedBy<T>(this T resource, IDisposable owner) where T : IDisposable
        {
            (owner as ICollection<IDisposable>)?.Add(resource);
            return resource;
        }

        /// <summary>
        /// One handle that disposes a snapshot of the given resources.
        /// </summary>
        public static IDisposable ToDisposable(this IEnumerable<IDisposable> resources)
        {
            return new CompositeDisposable(resources);
        }
    }

    public static class ReactiveExtensions
    {
        /// <summary>
        /// The current value of a stream that has one, such as a BehaviorSubject.
        /// </summary>
        public static T Value<T>(this IObservable<T> source)
        {
            return source.FirstAsync().Wait();
        }

        /// <summary>
        /// Runs the action for each value that satisfies the condition; every value passes on.
        /// </summary>
        public static IObservable<T> If<T>(this IObservable<T> source, Func<T, bool> condition, Action<T> action)
        {
            return source.Do(value =>
            {
                if (condition(value))
                    action(value);
            });
        }

        /// <summary>
        /// Ends the stream quietly on an error, after handing the error on and signalling.
        /// </summary>
        public static IObservable<T> CatchAndSignal<T>(this IObservable<T> source, Action signal, Action<Exception> onError)
        {
            return source.Catch<T, Exception>(e =>
            {
                onError(e);
                signal();
                return Observable.Empty<T>();
            });
        }

        /// <summary>
        /// Waits for the task and returns its result, rethrowing its own exception.
        /// </summary>
        public static T WaitR<T>(this Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }
    }

    public static class Rxn
    {
        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe)
        {
            return Observable.Create(subscribe);
        }

        /// <summary>
        /// Starts the task on each subscription and emits its result.
        /// </summary>
        public static IObservable<T> Create<T>(Func<Task<T>> start)
        {
            return Observable.Defer(() => start().ToObservable());
        }
    }
}
