namespace SeldeVel.Shared.Challenges;

/// <summary>One exact public custom-setup property plus its immutable Kunos text encoding.</summary>
public sealed record AcSetupPropertyMapping(
    string PropertyId,
    string IniSection,
    string IniKey,
    AcSetupValueEncoding Encoding,
    FixedDecimal? Scale = null,
    FixedDecimal? Offset = null,
    int? DecimalPlaces = null);
