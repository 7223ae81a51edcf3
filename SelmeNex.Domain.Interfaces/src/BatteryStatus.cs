/*
 * Immutable battery snapshot sent as a replay and service message; every reading is nullable, so a
 * status can leave any of them unset.
 */
namespace SelmeNex.Domain.Interfaces
{
    using SelmeNexService.Contracts;

    public class BatteryStatus : IValidReplayMessage, IValidServiceMessage
    {
        public BatteryStatus(bool? isCharging, float? level, int? timeLeft)
        {
            IsCharging = isCharging;
            Level = level;
            TimeLeft = timeLeft;
        }

        public bool? IsCharging { get; }

        public float? Level { get; }

        public int? TimeLeft { get; }
    }
}
