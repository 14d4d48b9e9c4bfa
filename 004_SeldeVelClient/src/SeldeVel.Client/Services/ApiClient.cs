/*
 * Sends every account and screen call to the web service at BaseUrl and turns each answer into
 * typed results. Public methods go through CallAsync, AuthAsync or DownloadContentAsync; the first
 * two go through SendAsync, and SendAsync and DownloadContentAsync read the `{code, data}`
 * envelope with ReadEnvelopeAsync. JwtToken and CurrentUser are the state that all calls share.
 * SetToken, Logout and TryLoadSavedTokenAsync keep them and the stored token file in step. A 401
 * answer to the token currently in use clears both and raises OnUnauthorized. Sign-in style calls
 * pass through AuthAsync, then SignInAsync, which stores the issued token and profile.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services;

/// <summary>
/// The answer of an account call (sign-in, registration, password, onboarding, e-mail link, unlink):
/// whether it worked, the text to show, the session token it issued and what the server asked for.
/// </summary>
public sealed class AuthResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Filled only on a successful reply whose data object has a string `token` property.
    /// </summary>
    public string? Token { get; set; }
    public UserProfileDto? User { get; set; }
    /// <summary>
    /// Set from the reply code EMAIL_NOT_CONFIRMED, whether or not the call succeeded.
    /// </summary>
    public bool RequiresEmailConfirmation { get; set; }
    public bool EmailConflict { get; set; }
}

/// <summary>
/// The Client's link to the SeldeVel web service: the signed-in account (token and profile) and every call the
/// screens make. Each answer is the envelope <c>{code, data}</c>; a call made with the session that the server
/// refuses with 401 signs the account out and raises <see cref="OnUnauthorized"/>. The token is kept in
/// session.txt of the data directory, where the Agent and the TransferWorker read it.
/// </summary>
public sealed partial class ApiClient
{
    /// <summary>
    /// Used by every instance made with the parameterless constructor; its 100 second timeout
    /// surfaces as a TaskCanceledException, which SendAsync and DownloadContentAsync report as
    /// NETWORK_ERROR when the caller did not cancel.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(100) };
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading), used for request bodies and for
    /// deserializing envelope data.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _sessionPath;

    public ApiClient()
        : this(SharedHttp, LocalAppSettings.ReadBackendUrl(), LocalAppSettings.SessionTokenFilePath)
    {
    }

    /// <summary>
    /// Does not read the stored token; TryLoadSavedTokenAsync must be called for that.
    /// </summary>
    public ApiClient(HttpClient http, string baseUrl, string sessionPath)
    {
        _http = http;
        _sessionPath = sessionPath;
        SetBaseUrl(baseUrl);
    }

    /// <summary>
    /// The initializer is replaced at once by the constructor's SetBaseUrl call.
    /// </summary>
    public string BaseUrl { get; private set; } = LocalAppSettings.DefaultBackendUrl;
    public string? JwtToken { get; private set; }
    public UserProfileDto? CurrentUser { get; private set; }

    /// <summary>Keep the session for the next start (session.txt).</summary>
    public bool RememberMe { get; set; } = true;

    public event Action? OnUnauthorized;
    public event Action? OnProfileUpdated;

    /// <summary>The signed-in account id (the token's <c>sub</c>), or null.</summary>
    public Guid? CurrentAccountId => TryReadSubject(JwtToken, out var id) ? id : null;

    /// <summary>
    /// Later requests use the new address; the token is kept, so it is then sent to the new
    /// service.
    /// </summary>
    public void SetBaseUrl(string? baseUrl) => BaseUrl = LocalAppSettings.ResolveBackendUrl(baseUrl);

    /// <summary>
    /// Null or blank clears the token, and a token is trimmed. With RememberMe off, even a new
    /// token deletes the stored file instead of writing it, so the next start will not sign in.
    /// </summary>
    public void SetToken(string? token)
    {
        JwtToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        try
        {
            if (JwtToken is not null && RememberMe)
            {
                // The path must have a directory part; GetDirectoryName returning null would throw
                // here, outside the IO catch.
                Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
                SharedFileAccess.WriteAtomically(_sessionPath, JwtToken);
            }
            else if (File.Exists(_sessionPath))
            {
                File.Delete(_sessionPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The session still works in memory; the Agent keeps its previous view of it.
        }
    }

    /// <summary>
    /// Removes the token from memory and from disk and drops the profile; it raises no event,
    /// SendAsync does that after a 401.
    /// </summary>
    public void Logout()
    {
        SetToken(null);
        CurrentUser = null;
    }

    /// <summary>The account and the service origin the social and cleanup data of this session belong to.</summary>
    public bool TryGetSocialSessionScope(out Guid userId, out string origin)
    {
        // Origin is set even when no account is signed in and false is returned.
        origin = BaseUrl;
        if (CurrentAccountId is { } id)
        {
            userId = id;
            return true;
        }
        userId = Guid.Empty;
        return false;
    }

    /// <summary>Signs in with the token kept from the last run, when the server still accepts it.</summary>
    public async Task<bool> TryLoadSavedTokenAsync()
    {
        string? token;
        try
        {
            token = File.Exists(_sessionPath) ? (await File.ReadAllTextAsync(_sessionPath)).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        // A token whose middle part has no Guid `sub` is rejected without a network call.
        if (string.IsNullOrEmpty(token) || !TryReadSubject(token, out _)) return false;

        // Set directly rather than through SetToken so the file is not rewritten before the server
        // has accepted it.
        JwtToken = token;
        RememberMe = true;
        // GetProfileAsync is the server check. A 401 there matches the current token, so SendAsync
        // logs out, deleting the file and raising OnUnauthorized; a network failure only clears
        // the token in memory and leaves the file for the next try.
        if (await GetProfileAsync() is not null) return true;
        JwtToken = null;
        return false;
    }

    // ---------------- Account ----------------

    public async Task<AuthResponseDto> LoginAsync(string email, string password)
    {
        // Sent without the current token; the account changes only when the reply carries a token.
        var response = await AuthAsync("/api/auth/login", new { email, password }, authenticated: false);
        if (response.Success && !string.IsNullOrEmpty(response.Token))
            await SignInAsync(response);
        return response;
    }

    /// <summary>
    /// Never signs in; the reply may only ask for e-mail confirmation.
    /// </summary>
    public Task<AuthResponseDto> RegisterAsync(
        string email, string nickname, string password, string firstName, string lastName,
        DateTime? birthDate, string country, bool newsletterEnabled, bool challengeInformationEnabled) =>
        AuthAsync("/api/auth/register", new
        {
            email, nickname, password, firstName, lastName, birthDate, country,
            newsletterEnabled, challengeInformationEnabled,
        }, authenticated: false);

    public Task<AuthResponseDto> ForgotPasswordAsync(string email) =>
        AuthAsync("/api/auth/forgot-password", new ForgotPasswordDto { Email = email }, authenticated: false);

    public Task<AuthResponseDto> ResendConfirmationAsync(string email) =>
        AuthAsync("/api/auth/resend-confirmation", new ResendConfirmationDto { Email = email }, authenticated: false);

    public Task<AuthResponseDto> ResetPasswordAsync(string email, string code, string newPassword) =>
        AuthAsync("/api/auth/reset-password", new { email, code, newPassword }, authenticated: false);

    public Task<AuthResponseDto> ChangePasswordAsync(string currentPassword, string newPassword) =>
        AuthAsync("/api/auth/change-password", new { currentPassword, newPassword });

    public async Task<AuthResponseDto> CompleteOnboardingAsync(
        string email, string firstName, string lastName, DateTime? birthDate, string country, string nickname)
    {
        // Sent with the current token; on success SignInAsync keeps that token when the reply
        // issues none.
        var response = await AuthAsync("/api/auth/onboarding",
            new { email, firstName, lastName, birthDate, country, nickname });
        if (response.Success) await SignInAsync(response);
        return response;
    }

    public Task<AuthResponseDto> RequestEmailLinkAsync(string email, string provider, string externalId, string nickname) =>
        AuthAsync("/api/auth/email-link", new { email, provider, externalId, nickname });

    /// <summary>Confirms the code sent to an address already in use: the external sign-in joins that account.</summary>
    public async Task<AuthResponseDto> VerifyEmailLinkAsync(string email, string code)
    {
        var response = await AuthAsync("/api/auth/email-link/verify", new { email, code });
        if (response.Success) await SignInAsync(response);
        return response;
    }

    public async Task<AuthResponseDto> UnlinkAccountAsync(string provider)
    {
        // The provider is lower-cased and escaped into the path; the DELETE carries no body.
        var response = await AuthAsync($"/api/auth/linked-accounts/{Uri.EscapeDataString(provider.ToLowerInvariant())}",
            null, method: HttpMethod.Delete);
        // Refreshes CurrentUser so the profile no longer lists the link; the refreshed profile is
        // not returned.
        if (response.Success) await GetProfileAsync();
        return response;
    }

    /// <summary>
    /// On failure CurrentUser keeps its previous value and OnProfileUpdated is not raised.
    /// </summary>
    public async Task<UserProfileDto?> GetProfileAsync()
    {
        var result = await CallAsync<UserProfileDto>(HttpMethod.Get, "/api/profile");
        if (!result.Success || result.Data is null) return null;
        CurrentUser = result.Data;
        OnProfileUpdated?.Invoke();
        return CurrentUser;
    }

    public async Task<UserProfileDto?> UpdateProfileAsync(UpdateProfileRequestDto request)
    {
        var result = await CallAsync<UserProfileDto>(HttpMethod.Put, "/api/profile", request);
        if (!result.Success || result.Data is null) return null;
        CurrentUser = result.Data;
        OnProfileUpdated?.Invoke();
        return CurrentUser;
    }

    /// <summary>Tells the server this pilot is online (friends see it).</summary>
    public Task SendPresenceAsync() => CallAsync<JsonElement>(HttpMethod.Post, "/api/presence");

    /// <summary>
    /// A reply without a user costs one more call to fetch the profile with the token just stored.
    /// </summary>
    private async Task SignInAsync(AuthResponseDto response)
    {
        if (!string.IsNullOrEmpty(response.Token)) SetToken(response.Token);
        if (response.User is not null)
        {
            CurrentUser = response.User;
            OnProfileUpdated?.Invoke();
        }
        else
        {
            await GetProfileAsync();
        }
    }

    /// <summary>
    /// A `message` string in the data wins; otherwise a failure gets localized text built from the
    /// code. Example: a 409 with code EMAIL_CONFLICT and no message gives Success false,
    /// EmailConflict true and the `auth.failed` text for EMAIL_CONFLICT. Account calls cannot be
    /// cancelled.
    /// </summary>
    private async Task<AuthResponseDto> AuthAsync(string path, object? body, bool authenticated = true, HttpMethod? method = null)
    {
        var reply = await SendAsync(method ?? HttpMethod.Post, path, body, authenticated, CancellationToken.None);
        var data = reply.Data is { ValueKind: JsonValueKind.Object } d ? d : (JsonElement?)null;
        var message = data is { } m && m.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String
            ? text.GetString() ?? string.Empty
            : null;
        var response = new AuthResponseDto
        {
            Success = reply.Success,
            Message = message ?? (reply.Success ? string.Empty : FailureText(reply)),
            RequiresEmailConfirmation = reply.Code == "EMAIL_NOT_CONFIRMED",
            EmailConflict = reply.Code == "EMAIL_CONFLICT",
        };
        if (reply.Success && data is { } payload)
        {
            try
            {
                if (payload.TryGetProperty("token", out var token) && token.ValueKind == JsonValueKind.String)
                    response.Token = token.GetString();
                if (payload.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
                    response.User = user.Deserialize<UserProfileDto>(Json);
            }
            catch (JsonException)
            {
                // An unreadable user turns a successful reply into a failure with no token, so
                // SignInAsync is never reached with half an answer.
                return new AuthResponseDto { Message = Loc.T("auth.failed", "INVALID_RESPONSE") };
            }
        }
        return response;
    }

    /// <summary>
    /// Status 0 comes only from SendAsync's network catch, so it selects the network wording.
    /// </summary>
    private static string FailureText(ApiReply reply) => reply.Status == 0
        ? Loc.T("auth.networkError", reply.Code)
        : Loc.T("auth.failed", reply.Code);

    // ---------------- Transport ----------------

    /// <summary>One answer: the HTTP status (0 when the server could not be reached), the envelope's code and data,
    /// and the server's date and Retry-After.</summary>
    internal sealed record ApiReply(int Status, string Code, JsonElement? Data, DateTime? ServerDateUtc, TimeSpan? RetryAfter)
    {
        /// <summary>
        /// Only 2xx counts; 3xx and every error status are failures.
        /// </summary>
        public bool Success => Status is >= 200 and < 300;
    }

    /// <summary>
    /// A failed call yields its code and no data. A success with no data or JSON null, such as an
    /// empty 204 body, yields success with `default(T)`. Data that does not fit T becomes
    /// INVALID_RESPONSE.
    /// </summary>
    internal async Task<ChallengeApiResult<T>> CallAsync<T>(
        HttpMethod method, string path, object? body = null, CancellationToken cancellationToken = default,
        bool authenticated = true, string? idempotencyKey = null, HttpContent? content = null)
    {
        var reply = await SendAsync(method, path, body, authenticated, cancellationToken, content, idempotencyKey);
        if (!reply.Success) return new(false, default, reply.Code);
        try
        {
            return new(true, reply.Data is { ValueKind: not JsonValueKind.Null } data ? data.Deserialize<T>(Json) : default, null);
        }
        catch (JsonException)
        {
            return new(false, default, "INVALID_RESPONSE");
        }
    }

    internal async Task<ApiReply> SendAsync(
        HttpMethod method, string path, object? body, bool authenticated, CancellationToken cancellationToken,
        HttpContent? content = null, string? idempotencyKey = null, bool atRoot = false)
    {
        // BaseUrl may end with '/' and paths start with '/', so the trim keeps one slash between
        // them.
        using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);
        // The token is captured before sending; the 401 check compares against it, so a reply to
        // an older token or to an unauthenticated call never signs out the current account.
        var token = authenticated ? JwtToken : null;
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);
        // Prepared content wins over body; the body is serialized by its runtime type, so
        // anonymous objects keep all their properties.
        request.Content = content ?? (body is null ? null : JsonContent.Create(body, body.GetType(), options: Json));
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            var status = (int)response.StatusCode;
            // The envelope is read for error statuses too, since its code is what callers show.
            var (code, data) = await ReadEnvelopeAsync(response, cancellationToken, atRoot);
            if (response.StatusCode == HttpStatusCode.Unauthorized && token is not null && token == JwtToken)
            {
                Logout();
                OnUnauthorized?.Invoke();
            }
            // Without an envelope code the status is mapped by StatusCode. Retry-After is taken as
            // given when a delta, or as the time from now until its date.
            return new ApiReply(status, code ?? StatusCode(status), data,
                response.Headers.Date?.UtcDateTime,
                response.Headers.RetryAfter is { } retry
                    ? retry.Delta ?? (retry.Date is { } at ? at - DateTimeOffset.UtcNow : null)
                    : null);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new ApiReply(0, "NETWORK_ERROR", null, null, null);
        }
    }

    /// <summary>Streams a content path (relative to the service, or absolute) into <paramref name="destination"/>,
    /// refusing more than <paramref name="maxBytes"/>.</summary>
    internal async Task<ChallengeDownloadResult> DownloadContentAsync(
        string contentPath, long maxBytes, Stream destination, CancellationToken cancellationToken)
    {
        // Only absolute http or https addresses are used as given; anything else, including a
        // rooted path that parses as a file URI, is joined to BaseUrl with a single slash, so
        // `files/a` and `/files/a` both become BaseUrl plus `/files/a`.
        var address = Uri.TryCreate(contentPath, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http")
            ? absolute.ToString()
            : BaseUrl.TrimEnd('/') + "/" + contentPath.TrimStart('/');
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        // Scheme, host and port must all match the service for the token to be attached; other
        // hosts get the request without it.
        var sameOrigin = Uri.TryCreate(address, UriKind.Absolute, out var target)
            && Uri.TryCreate(BaseUrl, UriKind.Absolute, out var service)
            && Uri.Compare(target, service, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        if (sameOrigin && JwtToken is { } token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            // Only headers are awaited, so the body is streamed through the buffer instead of
            // loaded whole.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var (code, _) = await ReadEnvelopeAsync(response, cancellationToken);
                return new ChallengeDownloadResult(false, 0, code ?? StatusCode((int)response.StatusCode));
            }
            // An unknown Content-Length compares false here and leaves the limit to the counting
            // loop.
            if (response.Content.Headers.ContentLength > maxBytes)
                return new ChallengeDownloadResult(false, 0, "TOO_LARGE");

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                total += read;
                // The check comes before the write, so destination never gets more than maxBytes,
                // but earlier chunks stay written. Example: maxBytes 100000 with full 81920 byte
                // reads stops on the second read (total 163840) and leaves 81920 bytes in
                // destination.
                if (total > maxBytes) return new ChallengeDownloadResult(false, total, "TOO_LARGE");
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
            return new ChallengeDownloadResult(true, total);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new ChallengeDownloadResult(false, 0, "NETWORK_ERROR");
        }
    }

    /// <summary>
    /// Empty, unparsable or non-object bodies give no code and no data. With atRoot the whole
    /// object is the data. Clone keeps the elements valid after the document is disposed.
    /// </summary>
    private static async Task<(string? Code, JsonElement? Data)> ReadEnvelopeAsync(HttpResponseMessage response, CancellationToken cancellationToken, bool atRoot = false)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(text)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, null);
            var code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            JsonElement? data = atRoot ? root.Clone() : root.TryGetProperty("data", out var d) ? d.Clone() : null;
            return (code, data);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Used only when the answer carries no code of its own; 401 maps to UNAUTHENTICATED and any
    /// 5xx to SERVER_ERROR.
    /// </summary>
    private static string StatusCode(int status) => status switch
    {
        400 => "INVALID_REQUEST",
        401 => "UNAUTHENTICATED",
        403 => "FORBIDDEN",
        404 => "NOT_FOUND",
        409 => "CONFLICT",
        429 => "RATE_LIMITED",
        >= 500 => "SERVER_ERROR",
        _ => "HTTP_" + status,
    };

    /// <summary>
    /// Null values and empty strings are dropped before indexing, so the first kept pair gets '?'.
    /// Example: `("page", 2), ("simulatorId", null), ("trackName", "a b")` gives
    /// `?page=2&amp;trackName=a%20b`; nothing kept gives an empty string. Dates go out as UTC
    /// round-trip text, booleans lower-case, numbers in invariant culture.
    /// </summary>
    internal static string Query(params (string Name, object? Value)[] parameters) =>
        string.Concat(parameters
            .Where(p => p.Value is not null && !(p.Value is string s && string.IsNullOrEmpty(s)))
            .Select((p, i) => (i == 0 ? "?" : "&") + p.Name + "=" + Uri.EscapeDataString(p.Value switch
            {
                DateTime date => date.ToUniversalTime().ToString("O"),
                bool flag => flag ? "true" : "false",
                IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                var other => other!.ToString()!,
            })));

    /// <summary>
    /// Only the claims part is decoded; whether the token is still valid is left to the server.
    /// </summary>
    private static bool TryReadSubject(string? token, out Guid subject)
    {
        subject = Guid.Empty;
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return false;
        try
        {
            // Base64url to base64, then padded to a multiple of four: a 10 character part gets (4
            // - 10 % 4) % 4 = 2 '=' signs, a 12 character part none.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            // The subject must be a string that parses as a non-empty Guid.
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("sub", out var sub)
                && sub.ValueKind == JsonValueKind.String
                && Guid.TryParse(sub.GetString(), out subject)
                && subject != Guid.Empty;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }
}
