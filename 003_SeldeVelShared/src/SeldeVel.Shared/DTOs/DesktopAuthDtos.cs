/*
 * Plain mutable bodies for a desktop sign-in handshake: a start request carrying a code challenge
 * and port, its response, an exchange request carrying the matching code verifier, and a poll
 * result. Without attributes, wire names follow the serializer's naming policy.
 */
namespace SeldeVel.Shared.DTOs;

public sealed class DesktopAuthStartRequestDto
{
    public string CodeChallenge { get; set; } = "";
    public int Port { get; set; }
}

public sealed class DesktopAuthStartResponseDto
{
    public string? Code { get; set; }
    public string SessionId { get; set; } = "";
    public string? ExpiresAt { get; set; }
    public string? RedirectUri { get; set; }
    public string? Message { get; set; }
}

public sealed class DesktopAuthExchangeRequestDto
{
    public string Code { get; set; } = "";
    public string CodeVerifier { get; set; } = "";
    public string SessionId { get; set; } = "";
}

public sealed class DesktopAuthPollResponseDto
{
    /// <summary>
    /// Non-nullable strings start as "", so they are never null unless set so.
    /// </summary>
    public string Status { get; set; } = "";
    public string? Token { get; set; }
    public string? Nickname { get; set; }
    public string? Provider { get; set; }
    public bool LinkSuccess { get; set; }
    public string? Message { get; set; }
}
