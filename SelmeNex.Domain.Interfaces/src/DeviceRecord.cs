/*
 * Immutable device id and name pair, serialized by Newtonsoft.Json under the lowercase keys id and
 * name.
 */
namespace SelmeNex.Domain.Interfaces
{
    using Newtonsoft.Json;
    public class DeviceRecord
    {
        public DeviceRecord(string id, string name)
        {
            Id = id;
            Name = name;
        }

        [JsonProperty("id")] public string Id { get; }

        [JsonProperty("name")] public string Name { get; }
    }
}
