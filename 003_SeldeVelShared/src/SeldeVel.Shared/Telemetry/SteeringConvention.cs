/*
 * Maps a simulator id through the catalogue to the side its steering angle treats as positive.
 * ToChart negates Right-positive angles so they share the Left-positive sign on charts, and passes
 * Left and Unknown through unchanged.
 */
using SeldeVel.Shared.Setups;

namespace SeldeVel.Shared.Telemetry;

    public static class SteeringConvention
    {
        public static SteeringPositiveSide ForSession(string simulatorId)
        {
            string id = SimulatorIdMap.ToCatalogId(simulatorId ?? string.Empty);
            if (id == "iracing")
            {
                return SteeringPositiveSide.Left;
            }

            if (id == "assetto_corsa"
                || id == "ams2"
                || id == "lmu"
                || id == "pista_motorsport"
                || SimulatorCatalog.IsF1Title(id))
            {
                return SteeringPositiveSide.Right;
            }

            return SteeringPositiveSide.Unknown;
        }

        public static double ToChart(float storedAngle, SteeringPositiveSide side) =>
            side == SteeringPositiveSide.Right ? -storedAngle : storedAngle;
    }
