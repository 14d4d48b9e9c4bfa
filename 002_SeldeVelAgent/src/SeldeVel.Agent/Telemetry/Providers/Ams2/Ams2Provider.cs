/*
 * Reads telemetry from the simulator's named shared-memory page and turns it into TelemetryFrame
 * values. TryConnect opens the mapping read-only, sizes a reusable byte buffer and checks the
 * layout version with one read. ReadFrame then copies the page into that buffer, marshals it to
 * the struct and hands it to Ams2FrameMapper. The page is read twice and accepted only when both
 * copies carry the same even sequence number, so a page written mid-read is skipped rather than
 * retried. A session instance id persists across frames and is replaced when the game or session
 * state signals a new session.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;
using Microsoft.Extensions.Logging;

namespace SeldeVel.Agent.Telemetry.Providers.Ams2;

public sealed class Ams2Provider : ISimulatorProvider
{
    private readonly ILogger<Ams2Provider>? _logger;
    /// <summary>
    /// Size of the marshalled struct; the read buffer is never larger than this.
    /// </summary>
    private readonly int _pageSize = Marshal.SizeOf<Ams2SharedMemory>();
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _accessor;
    private byte[]? _buffer;
    private uint? _lastGameState;
    private uint? _lastSessionState;
    /// <summary>
    /// Empty until the first frame passes through UpdateSessionIdentity; Disconnect resets neither
    /// this id nor the last-state fields.
    /// </summary>
    private string _sessionInstanceId = string.Empty;

    public SimulatorId SimulatorId => SimulatorId.AMS2;

    public Ams2Provider() { }

    public Ams2Provider(ILogger<Ams2Provider> logger)
    {
        _logger = logger;
    }

    public bool TryConnect()
    {
        try
        {
            _mmf = MemoryMappedFile.OpenExisting("$pcars2$");
            // An offset and size of 0 map the view from the start to the end of the mapping.
            _accessor = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            var bufferLength = _pageSize;
            // A mapping smaller than the struct shrinks the buffer to its capacity, while a
            // reported capacity of 0 keeps the full struct size.
            if (_accessor.Capacity > 0 && _accessor.Capacity < bufferLength)
            {
                bufferLength = (int)_accessor.Capacity;
            }

            _buffer = new byte[bufferLength];
            // Only layout version 14 is accepted; a failed read or any other version closes the
            // mapping again, so the next TryConnect starts from nothing.
            if (!TryReadPage(out Ams2SharedMemory page) || page.mVersion != 14)
            {
                _logger?.LogWarning("[Ams2Provider] Shared memory version mismatch or unreadable. sizeof={Size} version={Version}",
                    _pageSize, page.mVersion);
                Disconnect();
                return false;
            }

            _logger?.LogInformation("[Ams2Provider] Connected to $pcars2$. Marshal.SizeOf={Size} mVersion={Version} mBuild={Build}",
                _pageSize, page.mVersion, page.mBuildVersionNumber);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "[Ams2Provider] OpenExisting($pcars2$) failed");
            Disconnect();
            return false;
        }
    }

    public void Disconnect()
    {
        _accessor?.Dispose();
        _mmf?.Dispose();
        _accessor = null;
        _mmf = null;
        _buffer = null;
    }

    public TelemetryFrame? ReadFrame()
    {
        if (_accessor == null || _buffer == null)
        {
            return null;
        }

        try
        {
            if (!TryReadPage(out Ams2SharedMemory page))
            {
                return null;
            }

            if (page.mVersion != 14)
            {
                return null;
            }

            // Runs before mapping so that both paused and live frames carry the id matching this
            // frame's state.
            UpdateSessionIdentity(page.mGameState, page.mSessionState);

            // Game states 3 and 4 yield a paused frame even without car or track names; states 2
            // and 5 yield a live frame only when both names are non-blank; every other state gives
            // null.
            if (page.mGameState is 3 or 4)
            {
                TelemetryFrame paused = Ams2FrameMapper.Map(page);
                paused.SessionInstanceId = _sessionInstanceId;
                paused.IsPaused = true;
                return paused;
            }

            if (page.mGameState is 2 or 5)
            {
                TelemetryFrame frame = Ams2FrameMapper.Map(page);
                frame.SessionInstanceId = _sessionInstanceId;
                return string.IsNullOrWhiteSpace(frame.CarModel) || string.IsNullOrWhiteSpace(frame.TrackName) ? null : frame;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Issues a new id on the first session-state frame after a non-session state or on the very
    /// first frame, on any entry into game state 5, or when a non-zero session state differs from
    /// the stored one. Session states 4 and 5 count as the same session, so 4 then 5 keeps the id
    /// while 4 then 1 replaces it.
    /// </summary>
    private void UpdateSessionIdentity(uint gameState, uint sessionState)
    {
        bool inSessionState = IsInSessionState(gameState);
        bool wasInSessionState = _lastGameState.HasValue && IsInSessionState(_lastGameState.Value);
        bool leftFrontEnd = gameState == 5 && _lastGameState != 5;
        bool logicalSessionChanged = inSessionState
            && sessionState != 0
            && _lastSessionState.HasValue
            && !SameLogicalSessionType(_lastSessionState.Value, sessionState);

        if ((inSessionState && !wasInSessionState) || leftFrontEnd || logicalSessionChanged)
        {
            _sessionInstanceId = "ams2:" + Guid.NewGuid().ToString("N");
        }

        _lastGameState = gameState;
        // A zero session state is never stored, so a zero between two equal values does not start
        // a new session.
        if (sessionState != 0)
        {
            _lastSessionState = sessionState;
        }
    }

    private static bool SameLogicalSessionType(uint previous, uint current)
    {
        if (previous == current)
        {
            return true;
        }

        return (previous == 4u || previous == 5u)
            && (current == 4u || current == 5u);
    }

    private static bool IsInSessionState(uint state) => state is 2 or 3 or 4 or 5;

    /// <summary>
    /// Returns false when the sequence number is odd or changes between the two reads; page then
    /// holds whichever copy was read last.
    /// </summary>
    private bool TryReadPage(out Ams2SharedMemory page)
    {
        page = default;
        if (_accessor == null || _buffer == null)
        {
            return false;
        }

        _accessor.ReadArray(0, _buffer, 0, _buffer.Length);
        page = PinnedMarshal(_buffer);
        if ((page.mSequenceNumber % 2) != 0)
        {
            return false;
        }

        uint before = page.mSequenceNumber;
        _accessor.ReadArray(0, _buffer, 0, _buffer.Length);
        page = PinnedMarshal(_buffer);
        return page.mSequenceNumber == before && page.mSequenceNumber % 2 == 0;
    }

    private static Ams2SharedMemory PinnedMarshal(byte[] buffer)
    {
        // Pinning stops the garbage collector from moving the buffer while PtrToStructure reads
        // through its address, and the handle is freed even if marshalling throws.
        GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure<Ams2SharedMemory>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }
}
