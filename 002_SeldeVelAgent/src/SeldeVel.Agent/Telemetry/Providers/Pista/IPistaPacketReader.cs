namespace SeldeVel.Agent.Telemetry.Providers.Pista;

/// <summary>Reads one decoded PISTA packet at a time from the game's shared memory.</summary>
internal interface IPistaPacketReader : IDisposable
{
    bool TryConnect();
    bool TryRead(DateTime nowUtc, out PistaPacket? packet);
}
