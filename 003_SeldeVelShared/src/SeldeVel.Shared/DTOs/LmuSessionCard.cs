/*
 * Holds three boolean flags and an optional garage snapshot for one session card.
 */
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Shared.DTOs;

public sealed class LmuSessionCard
{
    public bool VirtualEnergySeen { get; set; }

    public bool StateOfChargeSeen { get; set; }

    public bool BatteryFractionSeen { get; set; }

    public LmuGarageSnapshot? Garage { get; set; }
}
