// Stand-in for the IRSDKSharper library: the telemetry variables and session info iRacing publishes.
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace IRSDKSharper;

public class IRacingSdkData
{
    private const int VariableHeaderSize = 144;
    private byte[] _buffer = [];

    internal IReadOnlyDictionary<string, IRacingSdkDatum> Variables { get; set; } = new Dictionary<string, IRacingSdkDatum>();

    public IRacingSdkSessionInfo? SessionInfo { get; internal set; }

    /// <summary>
    /// These getters take only a name and read one value at the variable's offset, ignoring its
    /// Count. IRSDKSharper's getters also take an index for array variables.
    /// </summary>
    public float GetFloat(string name) => (float)Read(name);
    public double GetDouble(string name) => Read(name);
    public int GetInt(string name) => (int)Read(name);
    public bool GetBool(string name) => Read(name) != 0;

    private double Read(string name)
    {
        if (!Variables.TryGetValue(name, out var datum))
            throw new KeyNotFoundException($"iRacing publishes no telemetry variable named '{name}'.");
        var value = _buffer.AsSpan(datum.Offset);
        return datum.Type switch
        {
            IRacingSdkVarType.Char or IRacingSdkVarType.Bool => value[0],
            IRacingSdkVarType.Int or IRacingSdkVarType.BitField => BinaryPrimitives.ReadInt32LittleEndian(value),
            IRacingSdkVarType.Float => BinaryPrimitives.ReadSingleLittleEndian(value),
            IRacingSdkVarType.Double => BinaryPrimitives.ReadDoubleLittleEndian(value),
            _ => throw new InvalidDataException($"Unknown iRacing variable type {datum.Type}."),
        };
    }

    internal static IReadOnlyDictionary<string, IRacingSdkDatum> ReadVariables(MemoryMappedViewAccessor view, IRacingSdkHeader header)
    {
        var variables = new Dictionary<string, IRacingSdkDatum>(StringComparer.Ordinal);
        var raw = new byte[VariableHeaderSize];
        for (var i = 0; i < header.VariableCount; i++)
        {
            view.ReadArray(header.VariableHeaderOffset + (long)i * VariableHeaderSize, raw, 0, raw.Length);
            var name = Text(raw, 16, 32);
            variables[name] = new IRacingSdkDatum(name, (IRacingSdkVarType)BinaryPrimitives.ReadInt32LittleEndian(raw),
                BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(4)), BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(8)),
                Text(raw, 112, 32));
        }
        return variables;
    }

    /// <summary>Copies the buffer with the newest tick, checking that iRacing did not rewrite it meanwhile.</summary>
    internal bool TryCopyLatest(MemoryMappedViewAccessor view, IRacingSdkHeader header, out int tick)
    {
        tick = -1;
        if (header.Buffers.Length == 0 || header.BufferLength <= 0) return false;
        var latest = 0;
        for (var i = 1; i < header.Buffers.Length; i++)
            if (header.Buffers[i].TickCount > header.Buffers[latest].TickCount) latest = i;
        var (tickCount, offset) = header.Buffers[latest];
        var copy = new byte[header.BufferLength];
        view.ReadArray(offset, copy, 0, copy.Length);
        if (view.ReadInt32(IRacingSdkHeader.BufferTableOffset + latest * IRacingSdkHeader.BufferEntrySize) != tickCount) return false;
        _buffer = copy;
        tick = tickCount;
        return true;
    }

    private static string Text(byte[] raw, int offset, int length)
    {
        var end = Array.IndexOf(raw, (byte)0, offset, length);
        return Encoding.Latin1.GetString(raw, offset, (end < 0 ? offset + length : end) - offset);
    }
}

public enum IRacingSdkVarType
{
    Char = 0,
    Bool = 1,
    Int = 2,
    BitField = 3,
    Float = 4,
    Double = 5,
}

internal sealed record IRacingSdkDatum(string Name, IRacingSdkVarType Type, int Offset, int Count, string Unit);

/// <summary>The parts of the session-info YAML the caller reads.</summary>
public class IRacingSdkSessionInfo
{
    public WeekendInfoModel? WeekendInfo { get; set; }
    public DriverInfoModel? DriverInfo { get; set; }

    public class WeekendInfoModel
    {
        public string? TrackName { get; set; }
    }

    public class DriverInfoModel
    {
        public int DriverCarIdx { get; set; }
        public List<DriverModel>? Drivers { get; set; }
    }

    public class DriverModel
    {
        public int CarIdx { get; set; }
        public string? UserName { get; set; }
        public string? CarScreenName { get; set; }
        public string? CarPath { get; set; }
    }
}
