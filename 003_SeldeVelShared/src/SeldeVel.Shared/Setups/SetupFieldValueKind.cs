namespace SeldeVel.Shared.Setups;

/// <summary>Value-bearing field kind; purely presentational headings have no item.</summary>
public enum SetupFieldValueKind
{
    /// <summary>
    /// Number is the zero default, and kinds follow declaration order.
    /// </summary>
    Number,
    NamedChoice,
    ReadOnly
}
