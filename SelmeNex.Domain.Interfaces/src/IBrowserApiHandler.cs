/*
 * A named handler for browser API calls. CanHandle says whether it accepts a method name,
 * HandleAsync returns a string result for JSON arguments, and Event raises ApiHandlerEventArgs.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using System.Threading.Tasks;

    public interface IBrowserApiHandler
    {
        event EventHandler<ApiHandlerEventArgs> Event;

        string Name { get; }

        bool CanHandle(string method);

        Task<string> HandleAsync(string methodName, string argsJson);
    }
}
