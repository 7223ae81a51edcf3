namespace SelmeNex.Domain.Interfaces
{
    using System.Threading.Tasks;

    /// <summary>
    /// Handed to a pausable operation by its PauseTokenSource. A default token never waits.
    /// </summary>
    public struct PauseToken
    {
        private readonly PauseTokenSource _source;

        public PauseToken(PauseTokenSource source)
        {
            _source = source;
        }

        public Task WaitWhilePausedAsync()
        {
            return _source?.WaitWhilePausedAsync() ?? PauseTokenSource.CompletedTask;
        }
    }
}
