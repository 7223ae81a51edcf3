/*
 * Dialog form that yields the domain, username and password entered for HTTP authentication.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;

    public interface IHttpAuthDialog : IAppForm, IDisposable
    {
        string Domain { get; }

        string Username { get; }

        string Password { get; }
    }
}
