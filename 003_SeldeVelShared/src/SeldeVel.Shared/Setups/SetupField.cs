namespace SeldeVel.Shared.Setups;

/// <summary>
/// One setup value. <see cref="Id"/> and <see cref="Key"/> address it in the native
/// payload; <see cref="DisplayValue"/> is what the driver sees and edits.
/// </summary>
public sealed class SetupField
{
    public string Id { get; init; } = string.Empty;

    public string Key { get; init; } = string.Empty;

    public string Tab { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string ShortLabel { get; init; } = string.Empty;

    public string? Corner { get; init; }

    public string DisplayValue { get; set; } = string.Empty;

    public SetupFieldValueKind Kind { get; init; }

    public double? Min { get; init; }

    public double? Max { get; init; }

    public double? Step { get; init; }

    /// <summary>Names of a discrete choice, in native index order.</summary>
    public IReadOnlyList<string>? Labels { get; init; }

    public string? RangeCaption { get; init; }

    public string? Help { get; init; }

    public bool IsReadOnly { get; init; }

    public bool ShowClickIndex { get; init; }

    public bool SnapToMinimumStep { get; init; } = true;

    /// <summary>A native value the game shows under its own name (<see cref="AnchorLabel"/>).</summary>
    public double? AnchorValue { get; init; }

    public string? AnchorLabel { get; init; }
}
