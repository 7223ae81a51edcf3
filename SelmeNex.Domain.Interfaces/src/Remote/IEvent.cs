/*
 * Received event with a type, data and id; Ack replies with any number of values.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IEvent
    {
        string Type { get; }

        object Data { get; }

        string Id { get; }

        void Ack(params object[] objs);
    }
}
