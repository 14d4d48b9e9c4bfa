/*
 * Three connector states with implicit values 0-2; Available is the zero default.
 */
namespace SeldeVel.Shared.Setups;

public enum SetupConnectorStatus
{
    Available,
    Unavailable,
    NotFileBased
}
