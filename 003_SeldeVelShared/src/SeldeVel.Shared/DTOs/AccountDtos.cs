/*
 * Request bodies for the forgot-password, confirm-email and resend-confirmation account flows,
 * each holding one string that defaults to empty.
 */
namespace SeldeVel.Shared.DTOs;

public class ForgotPasswordDto
{
    public string Email { get; set; } = string.Empty;
}

public class ConfirmEmailDto
{
    public string Token { get; set; } = string.Empty;
}

public class ResendConfirmationDto
{
    public string Email { get; set; } = string.Empty;
}
