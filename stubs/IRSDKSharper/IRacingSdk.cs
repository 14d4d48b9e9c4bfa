// Stand-in for the IRSDKSharper library (the iRacing SDK for .NET), which no package registry here serves.
// It has only the members SeldeVel's iRacing provider calls. It reads the memory map iRacing publishes
// (header, variable headers, rotating telemetry buffers, session-info YAML) and raises the SDK's events.
using System.IO.MemoryMappedFiles;
using System.Text;
using YamlDotNet.Serialization;

namespace IRSDKSharper;

public class IRacingSdk
{
    public const string MemoryMapName = @"Local\IRSDKMemMapFileName";
    private const int StatusConnected = 1;

    private readonly bool _throwYamlExceptions;
    private readonly object _gate = new();
    private Thread? _thread;
    private volatile bool _stopping;

    /// <summary>Opens the map iRacing publishes; where no named map exists, it can be pointed at a file-backed one.</summary>
    public static Func<MemoryMappedFile> OpenMemoryMap { get; set; } =
        () => MemoryMappedFile.OpenExisting(MemoryMapName, MemoryMappedFileRights.Read);

    public IRacingSdk(bool throwYamlExceptions = false, bool enableEventSystem = false)
    {
        _throwYamlExceptions = throwYamlExceptions;
    }

    /// <summary>Raise <see cref="OnTelemetryData"/> once every this many new telemetry ticks.</summary>
    public int UpdateInterval { get; set; } = 1;

    public bool IsStarted { get; private set; }
    public bool IsConnected { get; private set; }
    public IRacingSdkData Data { get; } = new();

    public event Action? OnConnected;
    public event Action? OnDisconnected;
    public event Action? OnSessionInfo;
    public event Action? OnTelemetryData;

    public void Start()
    {
        lock (_gate)
        {
            if (IsStarted) return;
            _stopping = false;
            _thread = new Thread(Run) { IsBackground = true, Name = "IRacingSdk" };
            IsStarted = true;
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            if (!IsStarted) return;
            _stopping = true;
            thread = _thread;
            _thread = null;
        }
        if (thread != Thread.CurrentThread) thread?.Join();
        IsStarted = false;
    }

    private void Run()
    {
        MemoryMappedFile? map = null;
        MemoryMappedViewAccessor? view = null;
        var lastSessionUpdate = -1;
        var lastTick = -1;
        var ticks = 0;
        try
        {
            while (!_stopping)
            {
                if (view is null)
                {
                    try
                    {
                        map = OpenMemoryMap();
                        view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                    }
                    catch (Exception exception) when (exception is IOException or FileNotFoundException
                        or PlatformNotSupportedException or UnauthorizedAccessException)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                }

                var header = IRacingSdkHeader.Read(view);
                var connected = (header.Status & StatusConnected) != 0;
                if (connected != IsConnected)
                {
                    IsConnected = connected;
                    lastSessionUpdate = lastTick = -1;
                    (connected ? OnConnected : OnDisconnected)?.Invoke();
                }

                if (connected)
                {
                    if (header.SessionInfoUpdate != lastSessionUpdate)
                    {
                        lastSessionUpdate = header.SessionInfoUpdate;
                        Data.Variables = IRacingSdkData.ReadVariables(view, header);
                        if (ReadSessionInfo(view, header) is { } info)
                        {
                            Data.SessionInfo = info;
                            OnSessionInfo?.Invoke();
                        }
                    }

                    if (Data.TryCopyLatest(view, header, out var tick) && tick != lastTick)
                    {
                        lastTick = tick;
                        if (++ticks % Math.Max(1, UpdateInterval) == 0) OnTelemetryData?.Invoke();
                    }
                }

                // This stub polls with a sleep timed from the header's tick rate (60 per second
                // when the rate is zero or less); the iRacing SDK instead lets readers wait on a
                // named data-valid event that the simulator signals for each new tick.
                Thread.Sleep(Math.Max(1, 1000 / (header.TickRate > 0 ? header.TickRate : 60)));
            }
        }
        finally
        {
            view?.Dispose();
            map?.Dispose();
            if (IsConnected)
            {
                IsConnected = false;
                OnDisconnected?.Invoke();
            }
        }
    }

    private IRacingSdkSessionInfo? ReadSessionInfo(MemoryMappedViewAccessor view, IRacingSdkHeader header)
    {
        var bytes = new byte[header.SessionInfoLength];
        view.ReadArray(header.SessionInfoOffset, bytes, 0, bytes.Length);
        var end = Array.IndexOf(bytes, (byte)0);
        var yaml = Encoding.Latin1.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        try
        {
            return new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<IRacingSdkSessionInfo>(yaml);
        }
        catch (YamlDotNet.Core.YamlException) when (!_throwYamlExceptions)
        {
            return null;
        }
    }
}

/// <summary>The fixed header at the start of the map.</summary>
internal readonly record struct IRacingSdkHeader(
    int Version, int Status, int TickRate, int SessionInfoUpdate, int SessionInfoLength, int SessionInfoOffset,
    int VariableCount, int VariableHeaderOffset, int BufferCount, int BufferLength,
    (int TickCount, int Offset)[] Buffers)
{
    internal const int BufferTableOffset = 48;
    internal const int BufferEntrySize = 16;

    internal static IRacingSdkHeader Read(MemoryMappedViewAccessor view)
    {
        var count = Math.Clamp(view.ReadInt32(32), 0, 4);
        var buffers = new (int, int)[count];
        for (var i = 0; i < count; i++)
            buffers[i] = (view.ReadInt32(BufferTableOffset + i * BufferEntrySize), view.ReadInt32(BufferTableOffset + i * BufferEntrySize + 4));
        return new(view.ReadInt32(0), view.ReadInt32(4), view.ReadInt32(8), view.ReadInt32(12), view.ReadInt32(16),
            view.ReadInt32(20), view.ReadInt32(24), view.ReadInt32(28), count, view.ReadInt32(36), buffers);
    }
}
