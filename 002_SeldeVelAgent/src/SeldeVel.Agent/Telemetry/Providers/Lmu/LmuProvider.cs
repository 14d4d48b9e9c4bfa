/*
 * Reads Le Mans Ultimate telemetry by copying the LMU_Data mapping into a reusable buffer and
 * marshaling it into `LmuObjectOut` on each `ReadFrame`. `TryConnect` opens the mapping and starts
 * an `LmuGarageClient`, whose latest REST snapshot goes with each frame into `LmuFrameMapper`.
 * `Disconnect` releases both and resets the change tracking. The provider compares the player's
 * elapsed time and the scoring clock with their values in the previous read. From that it tells
 * `LmuFrameMapper` whether telemetry and scoring have moved on since the last frame. It also
 * records where the game's UserData folder is, for `LmuWorkingSetup`.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Agent.Telemetry.Providers.Lmu;

/// <summary>
/// Provides telemetry for Le Mans Ultimate from its shared memory (LMU_Data), with the garage data its
/// REST API serves.
/// </summary>
public sealed class LmuProvider : ISimulatorProvider
{
    private readonly ILogger<LmuProvider>? _logger;
    /// <summary>
    /// The production opener maps the file read-only. The internal constructor swaps in another
    /// opener.
    /// </summary>
    private readonly Func<string, MemoryMappedFile> _openMapping =
        name => MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
    /// <summary>
    /// The managed marshal size of the whole page. It sets the buffer length and the upper limit on
    /// each read.
    /// </summary>
    private readonly int _pageSize = Marshal.SizeOf<LmuObjectOut>();
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _accessor;
    private byte[]? _buffer;
    private int _readLength;
    private LmuGarageClient? _garage;
    /// <summary>
    /// NaN never equals anything, so the first frame after connecting always counts as advanced on
    /// both clocks.
    /// </summary>
    private double _lastElapsed = double.NaN;
    private double _lastScoringEt = double.NaN;

    public SimulatorId SimulatorId => SimulatorId.LeMansUltimate;

    public LmuProvider(ILogger<LmuProvider> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds a provider with no logger, so every `_logger?.` call is skipped.
    /// </summary>
    internal LmuProvider(Func<string, MemoryMappedFile> openMapping)
    {
        _openMapping = openMapping;
    }

    public bool TryConnect()
    {
        try
        {
            // Throws when the game has not created the mapping. The catch below then reports
            // false.
            _mmf = _openMapping(LmuObjectOut.MapName);
            _accessor = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _buffer = new byte[_pageSize];
            // When the mapping is smaller than the struct, only its capacity is copied. The rest
            // of the buffer stays zero because nothing ever writes it.
            _readLength = (int)Math.Min(_accessor.Capacity, _pageSize);
            // The REST poller starts only after the mapping opens, so it never runs while no game
            // is present.
            _garage = new LmuGarageClient();
            _garage.Start();
            _logger?.LogInformation("[LmuProvider] Connected to {Map} ({Size} bytes)", LmuObjectOut.MapName, _pageSize);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "[LmuProvider] OpenExisting({Map}) failed", LmuObjectOut.MapName);
            // Clears anything opened before the failure, so a later `TryConnect` starts from
            // scratch.
            Disconnect();
            return false;
        }
    }

    public void Disconnect()
    {
        _garage?.Dispose();
        _garage = null;
        _accessor?.Dispose();
        _mmf?.Dispose();
        _accessor = null;
        _mmf = null;
        _buffer = null;
        // Resets the clocks so the next connection's first frame counts as advanced again.
        _lastElapsed = _lastScoringEt = double.NaN;
    }

    public TelemetryFrame? ReadFrame()
    {
        // Before a connection, or after `Disconnect`, there is nothing to read.
        if (_accessor is null || _buffer is null) return null;
        try
        {
            // Copies the page once into the reusable buffer and marshals from that copy, so the
            // fields come from a single read of the mapping.
            _accessor.ReadArray(0, _buffer, 0, _readLength);
            var page = PinnedMarshal(_buffer);
            var info = page.Scoring.ScoringInfo;
            if (info.NumVehicles <= 0 || page.Telemetry.Vehicles is null) return null;

            // The path is decoded as UTF-8, cut at the first NUL and trimmed. A null array gives
            // an empty string.
            var userData = page.Paths.UserData is { } raw ? System.Text.Encoding.UTF8.GetString(raw).Split('\0')[0].Trim() : string.Empty;
            // A path read from shared memory always wins. The process lookup runs only while no
            // directory has been set yet.
            if (userData.Length > 0) LmuWorkingSetup.UserDataDirectory = userData;
            else LmuWorkingSetup.UserDataDirectory ??= UserDataBesideGame();
            // An index outside the 104-slot array, or no player vehicle, gives the default struct,
            // whose `ElapsedTime` is 0.
            var player = page.Telemetry.PlayerHasVehicle && page.Telemetry.PlayerVehicleIdx < page.Telemetry.Vehicles.Length
                ? page.Telemetry.Vehicles[page.Telemetry.PlayerVehicleIdx] : default;
            // Without a player vehicle, telemetry never counts as advanced. The default 0 is still
            // stored as the last elapsed time.
            var telemetryAdvanced = page.Telemetry.PlayerHasVehicle && player.ElapsedTime != _lastElapsed;
            var scoringAdvanced = info.CurrentEt != _lastScoringEt;
            _lastElapsed = player.ElapsedTime;
            _lastScoringEt = info.CurrentEt;

            var frame = LmuFrameMapper.Map(in page, _garage?.Snapshot, telemetryAdvanced, scoringAdvanced);
            // Frames with a blank track name are dropped.
            return string.IsNullOrWhiteSpace(frame.TrackName) ? null : frame;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "[LmuProvider] Read failed");
            return null;
        }
    }

    // The game names its UserData folder in the shared memory; failing that it sits beside the executable.
    private static string? UserDataBesideGame()
    {
        try
        {
            // Only the first process found is used, and its executable's folder gets `UserData`
            // appended.
            var processes = Process.GetProcessesByName("Le Mans Ultimate");
            try
            {
                var path = processes.Length > 0 ? processes[0].MainModule?.FileName : null;
                return path is null ? null : Path.Combine(Path.GetDirectoryName(path)!, "UserData");
            }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pinning keeps the buffer's address fixed while `PtrToStructure` copies from it. The handle
    /// is freed even if marshaling throws.
    /// </summary>
    private static LmuObjectOut PinnedMarshal(byte[] buffer)
    {
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure<LmuObjectOut>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }
}
