/*
 * Describes one setup file found on disk: its name without extension, full path, car and track
 * folder names, write time and size. The listing methods in AssettoCorsaSetupIO leave the two
 * display names empty.
 */
using System;

namespace SeldeVel.Shared.Setups;

public sealed class NativeSetupFileInfo
{
    public string NativeName { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
    public string CarId { get; init; } = string.Empty;
    public string TrackId { get; init; } = string.Empty;
    public string CarDisplayName { get; init; } = string.Empty;
    public string TrackDisplayName { get; init; } = string.Empty;
    public DateTime LastWriteUtc { get; init; }
    public long LengthBytes { get; init; }
}
