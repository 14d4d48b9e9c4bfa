/*
 * Capability check results, ending in Compatible, plus the outcomes of provisioning the
 * integration.
 */
namespace SeldeVel.Client.Services.Challenges;

public enum CspCapabilityStatus
{
    AssettoCorsaMissing,
    CspMissing,
    VersionUnknown,
    VersionNotAccepted,
    RequiredApisMissing,
    Compatible
}

public enum CspIntegrationProvisionStatus
{
    Installed,
    Updated,
    AlreadyCurrent
}
