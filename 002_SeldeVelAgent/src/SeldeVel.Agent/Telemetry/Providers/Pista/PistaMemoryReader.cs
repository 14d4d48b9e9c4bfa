/*
 * Reads single fixed-size packets from a named shared-memory map, guarded by a named mutex, and
 * hands them to the packet decoder. TryConnect opens the mutex and a read-only one-packet view,
 * and it must succeed before TryRead can return data. TryRead takes the mutex without waiting,
 * copies the bytes into a reused buffer, releases the mutex, then decodes and checks the packet's
 * age. Each outcome bumps its own counter on the optional diagnostics collector.
 */
using System.IO.MemoryMappedFiles;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

public sealed class PistaMemoryReader : IDisposable, IPistaPacketReader
{
    private const string DefaultMapName = "Local\\PISTASharedMemoryV2.2";
    private const string DefaultMutexName = "Local\\PISTASharedMemoryV2.2.Data";
    private const int PacketSize = PistaPacket.ByteCount;

    private readonly string _mapName;
    private readonly string _mutexName;
    private readonly PistaLossDiagnostics? _diag;
    private MemoryMappedFile? _map;
    private MemoryMappedViewAccessor? _view;
    private Mutex? _mutex;

    public PistaMemoryReader()
        : this(DefaultMapName, DefaultMutexName)
    {
    }

    internal PistaMemoryReader(PistaLossDiagnostics? diagnostics)
        : this(
            DefaultMapName,
            DefaultMutexName,
            diagnostics)
    {
    }

    /// <summary>
    /// One buffer is reused for every read and overwritten on each copy.
    /// </summary>
    private readonly byte[] _buffer = new byte[PacketSize];

    internal PistaMemoryReader(
        string mapName, string mutexName, PistaLossDiagnostics? diagnostics = null)
    {
        _mapName = mapName;
        _mutexName = mutexName;
        _diag = diagnostics;
    }

    public bool TryConnect()
    {
        // Disposing first drops any handles from an earlier connection, so calling this again
        // reconnects from scratch.
        Dispose();
        try
        {
            _mutex = Mutex.OpenExisting(_mutexName);
            _map = MemoryMappedFile.OpenExisting(_mapName, MemoryMappedFileRights.Read);
            // The view covers exactly one packet from offset 0.
            _view = _map.CreateViewAccessor(0, PacketSize, MemoryMappedFileAccess.Read);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or WaitHandleCannotBeOpenedException or ArgumentException)
        {
            Dispose();
            return false;
        }
    }

    public bool TryRead(DateTime nowUtc, out PistaPacket? packet)
    {
        packet = null;
        _diag?.Inc(PistaLossCounter.ReaderAttempts);
        if (_mutex is null || _view is null)
        {
            _diag?.Inc(PistaLossCounter.ReaderNotConnected);
            return false;
        }
        var locked = false;
        try
        {
            try
            {
                // A zero timeout makes this a non-blocking attempt, so a busy writer costs one
                // missed poll rather than a stall.
                locked = _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned-mutex exception still grants ownership. Setting locked lets the
                // finally block release it, and this read is discarded.
                locked = true;
                _diag?.Inc(PistaLossCounter.ReaderAbandoned);
                return false;
            }

            if (!locked)
            {
                _diag?.Inc(PistaLossCounter.ReaderMutexBusy);
                return false;
            }
            // MemoryMappedViewAccessor provides explicit marshalling; we never expose its
            // pointer. Each read copies exactly one packet under the native mutex.
            if (_view.ReadArray(0, _buffer, 0, _buffer.Length) != _buffer.Length)
            {
                _diag?.Inc(PistaLossCounter.ReaderCopyFailure);
                return false;
            }

            // The native mutex is released in the finally block, before the decoder can
            // allocate strings or throw.
        }
        catch (Exception) when (_diag is not null)
        {
            _diag.Inc(PistaLossCounter.ReaderException);
            throw;
        }
        finally
        {
            if (locked) _mutex.ReleaseMutex();
        }

        if (!PistaPacketDecoder.TryDecode(_buffer, out var decoded))
        {
            _diag?.Inc(PistaLossCounter.ReaderDecodeInvalid);
            return false;
        }

        // Packets are accepted only when published between 1 second after and 2 seconds before the
        // caller's time. One published 2.5 s earlier counts as stale, and one 1.5 s later counts
        // as future.
        var age = nowUtc - decoded.PublishedUtc;
        if (age > TimeSpan.FromSeconds(2))
        {
            _diag?.Inc(PistaLossCounter.ReaderStale);
            return false;
        }

        if (age < TimeSpan.FromSeconds(-1))
        {
            _diag?.Inc(PistaLossCounter.ReaderFuture);
            return false;
        }

        _diag?.Inc(PistaLossCounter.ReaderSuccess);
        packet = decoded;
        return true;
    }

    /// <summary>
    /// Nulling each handle makes repeated calls harmless, and later reads report not connected
    /// until TryConnect succeeds.
    /// </summary>
    public void Dispose()
    {
        _view?.Dispose();
        _view = null;
        _map?.Dispose();
        _map = null;
        _mutex?.Dispose();
        _mutex = null;
    }
}
