/*
 * Carries a library operation's outcome: a success flag, an optional value, an error code, and a
 * message that defaults to empty.
 */
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

public sealed class SetupLibraryResult<T>
{
    public bool Ok { get; init; }
    public T? Value { get; init; }
    public SetupLibraryError Error { get; init; }
    public string Message { get; init; } = string.Empty;
}
