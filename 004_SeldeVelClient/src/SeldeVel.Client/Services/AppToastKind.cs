/*
 * Three toast kinds: Info, Success and Error.
 */
namespace SeldeVel.Client.Services;

public enum AppToastKind
{
    Info,
    Success,
    Error
}
