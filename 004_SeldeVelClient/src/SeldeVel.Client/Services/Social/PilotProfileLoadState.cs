/*
 * Outcomes of loading a pilot profile: loaded, not available, signed out, failed.
 */
namespace SeldeVel.Client.Services.Social;

public enum PilotProfileLoadState
{
    Loaded,
    NotAvailable,
    SignedOut,
    Failed
}
