namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Marks a type whose shape is fixed by something outside the app (a file or a remote peer).
    /// </summary>
    public interface IMapToExternalDependency
    {
    }
}
