namespace SelmeNexService.Contracts
{
    /// <summary>
    /// Marks a type that may travel between the browser and its replay (remote) side.
    /// </summary>
    public interface IValidReplayMessage
    {
    }

    /// <summary>
    /// Marks a type that may travel over the pipe to the companion service.
    /// </summary>
    public interface IValidServiceMessage
    {
    }

    /// <summary>
    /// Asks the companion service to turn off the registry features the locked-down browser
    /// forbids.
    /// </summary>
    public class DisableRegistryFeaturesClientRequest : IValidServiceMessage
    {
    }

    /// <summary>
    /// Asks the companion service whether a restart was registered; it answers a bool.
    /// </summary>
    public class HasRegisteredForRestart : IValidServiceMessage
    {
    }

    /// <summary>
    /// Asks the companion service to register the app for a restart.
    /// </summary>
    public class RegisterForRestart : IValidServiceMessage
    {
    }
}
