using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services;

/// <summary>
/// Steam / Google sign-in and account linking from the desktop: the Client opens a loopback listener,
/// asks the service to start the provider's flow for it (PKCE code challenge + port), opens the browser
/// on the provider, receives the one-time code on the loopback address and exchanges it, with the code
/// verifier, for the result (a session token, or the linked account).
/// </summary>
public static class DesktopOAuthFlow
{
    private static readonly TimeSpan DefaultWait = TimeSpan.FromMinutes(5);

    /// <summary>Signs in through the provider whose start route is <paramref name="startPath"/>; null when the flow cannot start.</summary>
    public static Task<DesktopAuthPollResponseDto?> RunAsync(ApiClient api, string startPath) =>
        RunCoreAsync(api, startPath, authenticated: false);

    /// <summary>Links <paramref name="provider"/> ("steam" | "google") to the signed-in account.</summary>
    public static Task<DesktopAuthPollResponseDto?> RunLinkAsync(ApiClient api, string provider) =>
        RunCoreAsync(api, $"/api/auth/{provider}/link", authenticated: true);

    private static async Task<DesktopAuthPollResponseDto?> RunCoreAsync(ApiClient api, string startPath, bool authenticated)
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var port = FreeLoopbackPort();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://{IPAddress.Loopback}:{port}/");
        listener.Start();

        var started = await api.CallAsync<DesktopAuthStartResponseDto>(HttpMethod.Post, startPath,
            new DesktopAuthStartRequestDto { CodeChallenge = challenge, Port = port }, authenticated: authenticated);
        if (!started.Success || started.Data is not { } start || string.IsNullOrWhiteSpace(start.RedirectUri))
            return null;

        Process.Start(new ProcessStartInfo(start.RedirectUri) { UseShellExecute = true });

        var wait = DateTimeOffset.TryParse(start.ExpiresAt, out var expiresAt)
            ? expiresAt - DateTimeOffset.UtcNow
            : DefaultWait;
        var callback = listener.GetContextAsync();
        if (wait <= TimeSpan.Zero || await Task.WhenAny(callback, Task.Delay(wait)) != callback)
            return new DesktopAuthPollResponseDto { Status = "expired" };

        var context = await callback;
        var code = context.Request.QueryString["code"];
        var sessionId = context.Request.QueryString["sessionId"] ?? start.SessionId;
        await AnswerBrowserAsync(context.Response);
        if (string.IsNullOrWhiteSpace(code))
            return new DesktopAuthPollResponseDto
            {
                Status = "error",
                Message = context.Request.QueryString["error"] ?? context.Request.QueryString["message"],
            };

        var exchanged = await api.CallAsync<DesktopAuthPollResponseDto>(HttpMethod.Post, "/api/auth/desktop/exchange",
            new DesktopAuthExchangeRequestDto { Code = code, CodeVerifier = verifier, SessionId = sessionId },
            authenticated: authenticated);
        return exchanged.Success && exchanged.Data is not null
            ? exchanged.Data
            : new DesktopAuthPollResponseDto { Status = "error", Message = exchanged.Code };
    }

    private static async Task AnswerBrowserAsync(HttpListenerResponse response)
    {
        var html = Encoding.UTF8.GetBytes(
            $"<!doctype html><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(Loc.T("brand.name"))}</title>" +
            $"<p>{WebUtility.HtmlEncode(Loc.T("auth.desktopReturn"))}</p>");
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = html.Length;
        await response.OutputStream.WriteAsync(html);
        response.Close();
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
