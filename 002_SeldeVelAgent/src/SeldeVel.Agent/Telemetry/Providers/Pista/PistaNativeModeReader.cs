/*
 * Reads the game's own driving mode (active player, replay, trackwalk) straight out of the running
 * game process's memory. CreateAsync checks that the installation's profile has a layout, finds
 * the named module's base address, opens a read-only memory backend and probes one full read. It
 * hands out a reader only when every step succeeds, and otherwise returns a reason code. TryRead
 * then follows the layout's pointer chain from that base and reads three one-byte flags. The
 * reader owns the memory backend and releases it on Dispose.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

/// <summary>The game's own driving mode: driving is allowed only for the active player outside replay and trackwalk.</summary>
internal readonly record struct PistaNativeMode(bool PlayerActive, bool Replay, bool Trackwalk)
{
    public bool AllowsDriving => PlayerActive && !Replay && !Trackwalk;
}

internal interface IPistaNativeModeReader : IDisposable
{
    /// <summary>
    /// Returns false when any read along the way fails, and mode is then left at its default.
    /// </summary>
    bool TryRead(out PistaNativeMode mode);
}

/// <summary>
/// Reads the driving mode out of the running game's memory, where the verified build's profile says it is
/// (<see cref="PistaNativeModeLayout"/>). Each flag must read exactly 0 or 1, else the mode is unreadable.
/// </summary>
internal sealed class PistaNativeModeReader : IPistaNativeModeReader
{
    internal const string EnvironmentVariable = "SELDEVEL_PISTA_INTERNAL_MODE";
    private readonly IProcessMemory _memory;
    /// <summary>
    /// Captured once at creation, so every later read starts from this base address.
    /// </summary>
    private readonly long _moduleBase;
    private readonly PistaNativeModeLayout _layout;

    private PistaNativeModeReader(IProcessMemory memory, long moduleBase, PistaNativeModeLayout layout)
    {
        _memory = memory;
        _moduleBase = moduleBase;
        _layout = layout;
    }

    /// <summary>
    /// Only the exact value "1" enables this; values such as "true" or " 1" leave it disabled.
    /// </summary>
    internal static bool IsEnabled => Environment.GetEnvironmentVariable(EnvironmentVariable) == "1";

    /// <summary>
    /// Completes synchronously. Each failure yields a null reader with a reason code, and success
    /// yields the reader with a null reason.
    /// </summary>
    internal static Task<(IPistaNativeModeReader? Reader, string? Reason)> CreateAsync(
        PistaProcessBinding process, PistaVerifiedInstallation installation, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (installation.Catalog.NativeMode is not { } layout)
            return Task.FromResult<(IPistaNativeModeReader?, string?)>((null, "InternalModeLayoutUnknown"));
        if (!process.IsCurrent())
            return Task.FromResult<(IPistaNativeModeReader?, string?)>((null, "ProcessChanged"));
        long moduleBase;
        try
        {
            // The Process object is disposed here; only the module's base address is kept.
            using var game = Process.GetProcessById(process.Id);
            // The module name is matched without regard to case, and the first match wins.
            var module = game.Modules.Cast<ProcessModule>().FirstOrDefault(m =>
                string.Equals(m.ModuleName, layout.Module, StringComparison.OrdinalIgnoreCase));
            if (module is null)
                return Task.FromResult<(IPistaNativeModeReader?, string?)>((null, "InternalModeModuleMissing"));
            moduleBase = module.BaseAddress;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or Win32Exception or NotSupportedException)
        {
            return Task.FromResult<(IPistaNativeModeReader?, string?)>((null, "InternalModeProcessUnreadable"));
        }

        IProcessMemory memory;
        // Windows opens a process handle, other systems read /proc/<id>/mem. A failure to open
        // becomes InternalModeProcessUnreadable.
        try { memory = OperatingSystem.IsWindows() ? new WindowsProcessMemory(process.Id) : new ProcFileMemory(process.Id); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return Task.FromResult<(IPistaNativeModeReader?, string?)>((null, "InternalModeProcessUnreadable"));
        }
        var reader = new PistaNativeModeReader(memory, moduleBase, layout);
        // Probe read: a reader that cannot read now is disposed so its handle or stream is
        // released, not returned.
        if (!reader.TryRead(out _))
        {
            reader.Dispose();
            return Task.FromResult<(IPistaNativeModeReader?, string?)>((null, "InternalModeUnreadable"));
        }
        return Task.FromResult<(IPistaNativeModeReader?, string?)>((reader, null));
    }

    public bool TryRead(out PistaNativeMode mode)
    {
        mode = default;
        // One 8-byte buffer is reused for every pointer and decoded as a little-endian 64-bit
        // value.
        Span<byte> word = stackalloc byte[8];
        var address = _moduleBase + _layout.ModuleOffset;
        // With offsets [0x10, 0x8]: read P1 at base+ModuleOffset, then address = P1+0x10; read P2
        // there, then address = P2+0x8. The flags sit at that address plus their offsets. With no
        // offsets, the flags are read relative to base+ModuleOffset itself.
        foreach (var offset in _layout.PointerOffsets)
        {
            if (!_memory.TryRead(address, word)) return false;
            var pointer = BinaryPrimitives.ReadInt64LittleEndian(word);
            // A zero pointer means the chain is not set up yet, so it reports unreadable instead
            // of reading near address zero.
            if (pointer == 0) return false;
            address = pointer + offset;
        }
        // Short-circuits on the first flag that fails, and mode stays default.
        if (!Flag(address + _layout.PlayerActiveOffset, out var playerActive)
            || !Flag(address + _layout.ReplayOffset, out var replay)
            || !Flag(address + _layout.TrackwalkOffset, out var trackwalk))
            return false;
        mode = new PistaNativeMode(playerActive, replay, trackwalk);
        return true;
    }

    private bool Flag(long address, out bool value)
    {
        Span<byte> one = stackalloc byte[1];
        value = false;
        // A byte such as 2 is rejected as unreadable, which catches an address that lands on
        // something other than a boolean flag.
        if (!_memory.TryRead(address, one) || one[0] > 1) return false;
        value = one[0] == 1;
        return true;
    }

    public void Dispose() => _memory.Dispose();

    private interface IProcessMemory : IDisposable
    {
        bool TryRead(long address, Span<byte> buffer);
    }

    private sealed class ProcFileMemory(int processId) : IProcessMemory
    {
        /// <summary>
        /// Opened in the constructor, so access or I/O errors surface in CreateAsync's catch rather
        /// than in TryRead.
        /// </summary>
        private readonly FileStream _stream = new($"/proc/{processId}/mem", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        public bool TryRead(long address, Span<byte> buffer)
        {
            try
            {
                // The virtual address is used as the file offset. An unmapped range or a short
                // read throws, and that throw becomes false.
                _stream.Seek(address, SeekOrigin.Begin);
                _stream.ReadExactly(buffer);
                return true;
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or EndOfStreamException)
            {
                return false;
            }
        }

        public void Dispose() => _stream.Dispose();
    }

    private sealed class WindowsProcessMemory : IProcessMemory
    {
        private const uint VmRead = 0x0010;
        /// <summary>
        /// Together with VmRead, the least access needed to read memory and open the process.
        /// </summary>
        private const uint QueryLimitedInformation = 0x1000;
        private readonly nint _handle;

        public WindowsProcessMemory(int processId)
        {
            _handle = OpenProcess(VmRead | QueryLimitedInformation, false, processId);
            // A zero handle means OpenProcess failed. The Win32Exception carries the last error
            // and is caught by CreateAsync.
            if (_handle == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public unsafe bool TryRead(long address, Span<byte> buffer)
        {
            fixed (byte* target = buffer)
            {
                // A partial read counts as failure, even when the call itself succeeds.
                return ReadProcessMemory(_handle, (nint)address, (nint)target, buffer.Length, out var read) && read == buffer.Length;
            }
        }

        public void Dispose() => CloseHandle(_handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint OpenProcess(uint access, bool inherit, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(nint process, nint address, nint buffer, nint size, out nint read);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint handle);
    }
}
