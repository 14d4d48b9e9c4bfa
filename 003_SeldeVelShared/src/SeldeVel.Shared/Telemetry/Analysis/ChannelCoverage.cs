/*
 * Unknown is value 0, so an unset ChannelCoverage reads as Unknown.
 */
namespace SeldeVel.Shared.Telemetry.Analysis;

public enum ChannelCoverage
{
    Unknown,
    PublishedInLap,
    ObservedInEverySample,
    ObservedInSomeSamples
}
