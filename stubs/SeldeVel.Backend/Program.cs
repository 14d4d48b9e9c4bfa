// Stand-in for the SeldeVel web service, which cannot be had here. A small ASP.NET Core app on 127.0.0.1 (port from
// --urls) that does the work of the routes the Agent and the TransferWorker call, in memory, for the account named by
// the bearer JWT's `sub` (the signature is not checked):
//   POST /api/artifact-uploads                      reserve an artifact (Idempotency-Key; the reservation expires)
//   PUT  /api/artifact-uploads/{id}/content         upload its bytes (size and SHA-256 checked against the reservation)
//   GET  /api/artifacts/{id}                        artifact status
//   POST /api/attempts/{attemptId}/submissions      register a challenge lap naming an uploaded artifact: admitted or rejected
//   POST /api/attempts/{attemptId}/time-anchors     service time anchor {requestId, nonce, q0} (requestId is idempotent)
//   POST /api/sessions                              store a session summary (422 SESSION_DELETED once deleted)
//   DELETE /api/sessions/{id}                       delete a session: it enters the account's deletion feed
//   GET  /api/sessions/deletions?cursor=&limit=     the deletion feed
// Answers use the service's envelope `{ "code"?: ..., "data"?: {...} }`. Reservation lifetime: --ReservationLifetimeSeconds (900).
using System.Security.Cryptography;
using System.Text.Json;

namespace SeldeVel.Backend;

public static class BackendApp
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var state = new BackendState(TimeSpan.FromSeconds(app.Configuration.GetValue("ReservationLifetimeSeconds", 900)));

        app.MapPost("/api/artifact-uploads", async (HttpRequest request) =>
        {
            if (Subject(request) is not { } owner) return Error(401, "UNAUTHENTICATED");
            var key = request.Headers["Idempotency-Key"].ToString();
            var body = await ReadObjectAsync(request);
            var format = Text(body, "format");
            var digest = Text(body, "digestSha256");
            var size = body is { } json && json.TryGetProperty("sizeBytes", out var value) && value.TryGetInt64(out var n) ? n : 0;
            if (key.Length == 0 || format is not ("mpw-lap-v1" or "mpw-setup-v1") || !IsSha256(digest) || size <= 0)
                return Error(400, "INVALID_RESERVATION");
            lock (state)
            {
                if (state.Reservations.TryGetValue((owner, key), out var known))
                {
                    return known.Format == format && known.DigestSha256 == digest && known.SizeBytes == size
                        ? Data(201, ArtifactView(known, state.Now))
                        : Error(409, "IDEMPOTENCY_CONFLICT");
                }
                var artifact = new Artifact(Guid.NewGuid(), owner, format, digest!, size, state.Now + state.ReservationLifetime);
                state.Reservations[(owner, key)] = artifact;
                state.Artifacts[artifact.Id] = artifact;
                return Data(201, ArtifactView(artifact, state.Now));
            }
        });

        app.MapPut("/api/artifact-uploads/{id:guid}/content", async (Guid id, HttpRequest request) =>
        {
            if (Subject(request) is not { } owner) return Error(401, "UNAUTHENTICATED");
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            lock (state)
            {
                if (!state.Artifacts.TryGetValue(id, out var artifact) || artifact.Owner != owner)
                    return Error(404, "ARTIFACT_NOT_FOUND");
                if (StateOf(artifact, state.Now) == "EXPIRED") return Error(409, "RESERVATION_EXPIRED");
                if (bytes.LongLength != artifact.SizeBytes) return Error(422, "SIZE_MISMATCH");
                if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != artifact.DigestSha256) return Error(422, "DIGEST_MISMATCH");
                artifact.Content = bytes;
                return Data(200, ArtifactView(artifact, state.Now));
            }
        });

        app.MapGet("/api/artifacts/{id:guid}", (Guid id, HttpRequest request) =>
        {
            if (Subject(request) is not { } owner) return Error(401, "UNAUTHENTICATED");
            lock (state)
            {
                return state.Artifacts.TryGetValue(id, out var artifact) && artifact.Owner == owner
                    ? Data(200, ArtifactView(artifact, state.Now))
                    : Error(404, "ARTIFACT_NOT_FOUND");
            }
        });

        app.MapPost("/api/attempts/{attemptId:guid}/submissions", async (Guid attemptId, HttpRequest request) =>
        {
            if (Subject(request) is not { } owner) return Error(401, "UNAUTHENTICATED");
            using var reader = new StreamReader(request.Body);
            var raw = await reader.ReadToEndAsync();
            JsonElement body;
            try { body = JsonDocument.Parse(raw).RootElement; }
            catch (JsonException) { return Error(400, "INVALID_SUBMISSION"); }
            if (body.ValueKind != JsonValueKind.Object
                || !Guid.TryParse(Text(body, "clientSubmissionId"), out var clientSubmissionId)
                || !Guid.TryParse(Text(body, "artifactId"), out var artifactId)
                || !body.TryGetProperty("lap", out var lap) || lap.ValueKind != JsonValueKind.Object
                || !lap.TryGetProperty("lapTimeMs", out var time) || !time.TryGetInt32(out var lapTimeMs) || lapTimeMs <= 0)
            {
                return Error(400, "INVALID_SUBMISSION");
            }
            Guid? setupArtifactId = Guid.TryParse(Text(body, "setupArtifactId"), out var setupId) ? setupId : null;
            lock (state)
            {
                if (state.Submissions.TryGetValue((owner, attemptId, clientSubmissionId), out var known))
                    return known.RequestBody == raw ? Data(201, known.View) : Error(409, "IDEMPOTENCY_CONFLICT");
                if (!state.Artifacts.TryGetValue(artifactId, out var artifact) || artifact.Owner != owner)
                    return Error(404, "ARTIFACT_NOT_FOUND");
                if (artifact.Format != "mpw-lap-v1" || artifact.DigestSha256 != Text(body, "artifactDigestSha256"))
                    return Error(400, "ARTIFACT_MISMATCH");
                if (artifact.SubmittedBy is { } other && other != clientSubmissionId)
                    return Error(409, "ARTIFACT_ALREADY_SUBMITTED");
                Artifact? setup = null;
                if (setupArtifactId is { } setupArtifact)
                {
                    if (!state.Artifacts.TryGetValue(setupArtifact, out setup) || setup.Owner != owner)
                        return Error(404, "ARTIFACT_NOT_FOUND");
                    if (setup.Format != "mpw-setup-v1" || setup.DigestSha256 != Text(body, "setupArtifactDigestSha256"))
                        return Error(400, "ARTIFACT_MISMATCH");
                }
                var pending = new List<string>();
                if (StateOf(artifact, state.Now) != "READY") pending.Add("artifact_not_ready");
                if (setup is not null && StateOf(setup, state.Now) != "READY") pending.Add("setup_artifact_not_ready");
                if (pending.Count > 0)
                    return Data(200, new { clientSubmissionId, state = "awaiting_artifact", rejectionCodes = Array.Empty<string>(), pendingCodes = pending });

                // A trusted condition mismatch rejects the lap; otherwise it must improve the account's admitted mark.
                var codes = Conditions(lap)
                    .Where(item => Text(item, "State") == "Mismatch" && item.TryGetProperty("Trusted", out var trusted) && trusted.ValueKind == JsonValueKind.True)
                    .Select(item => "condition_mismatch:" + Text(item, "ConditionId"))
                    .ToList();
                if (codes.Count == 0 && state.BestLapTimeMs.TryGetValue((owner, attemptId), out var best) && lapTimeMs >= best)
                    codes.Add("mark_not_improved");
                if (codes.Count == 0) state.BestLapTimeMs[(owner, attemptId)] = lapTimeMs;
                var view = new
                {
                    submissionId = Guid.NewGuid(),
                    clientSubmissionId,
                    state = codes.Count == 0 ? "admitted" : "rejected",
                    rejectionCodes = codes,
                    pendingCodes = Array.Empty<string>(),
                };
                artifact.SubmittedBy = clientSubmissionId;
                state.Submissions[(owner, attemptId, clientSubmissionId)] = new Submission(raw, view);
                return Data(201, view);
            }
        });

        app.MapPost("/api/attempts/{attemptId:guid}/time-anchors", async (Guid attemptId, HttpRequest request) =>
        {
            var received = DateTimeOffset.UtcNow;
            if (Subject(request) is not { } owner) return Error(401, "UNAUTHENTICATED");
            var body = await ReadObjectAsync(request);
            var nonce = Text(body, "nonce");
            var q0 = Text(body, "q0");
            if (!Guid.TryParse(Text(body, "requestId"), out var requestId) || string.IsNullOrEmpty(nonce) || !long.TryParse(q0, out _))
                return Error(400, "INVALID_ANCHOR_REQUEST");
            lock (state)
            {
                if (state.Anchors.TryGetValue((owner, attemptId, requestId), out var known))
                    return known.Nonce == nonce && known.Q0 == q0 ? Data(201, known.View) : Error(409, "IDEMPOTENCY_CONFLICT");
                var view = new
                {
                    anchorId = Guid.NewGuid(),
                    attemptId,
                    requestId,
                    serverReceivedAtUtc = received.ToString("O"),
                    serverSentAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                };
                state.Anchors[(owner, attemptId, requestId)] = new Anchor(nonce!, q0!, view);
                return Data(201, view);
            }
        });

        app.MapPost("/api/sessions", async (HttpRequest request) =>
        {
            if (Subject(request) is not { } owner) return Error(401, "UNAUTHENTICATED");
            var body = await ReadObjectAsync(request);
            if (!Guid.TryParse(Text(body, "clientSessionId"), out var sessionId)) return Error(400, "INVALID_SESSION");
            lock (state)
            {
                if (state.Deletions.Any(item => item.Owner == owner && item.SessionId == sessionId))
                    return Error(422, "SESSION_DELETED");
                state.Sessions[(owner, sessionId)] = body!.Value;
                return Data(201, new { sessionId });
            }
        });

        app.MapDelete("/api/sessions/{sessionId:guid}", (Guid sessionId, HttpRequest request) =>
        {
            if (Subject(request) is not { } owner) return Error(401, "UNAUTHENTICATED");
            lock (state)
            {
                var deletion = state.Deletions.FirstOrDefault(item => item.Owner == owner && item.SessionId == sessionId);
                if (deletion is null)
                {
                    deletion = new Deletion(owner, sessionId, state.Deletions.Count(item => item.Owner == owner) + 1);
                    state.Deletions.Add(deletion);
                    state.Sessions.Remove((owner, sessionId));
                }
                return Data(200, new { sessionId, deletion.Sequence, state = "completed" });
            }
        });

        app.MapGet("/api/sessions/deletions", (HttpRequest request, long? cursor, int? limit) =>
        {
            if (Subject(request) is not { } owner) return Error(401, "UNAUTHENTICATED");
            var after = cursor ?? 0;
            var take = Math.Clamp(limit ?? 100, 1, 100);
            lock (state)
            {
                var later = state.Deletions.Where(item => item.Owner == owner && item.Sequence > after).ToList();
                var items = later.Take(take).Select(item => new { sessionId = item.SessionId, sequence = item.Sequence }).ToList();
                return Results.Json(new { items, nextCursor = items.Count > 0 ? items[^1].sequence : after, hasMore = later.Count > take });
            }
        });

        return app;
    }

    // The bearer JWT's `sub` as an account id; the signature is not checked.
    private static Guid? Subject(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var parts = header["Bearer ".Length..].Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Convert.FromBase64String(payload));
            return Guid.TryParse(Text(json.RootElement, "sub"), out var subject) && subject != Guid.Empty ? subject : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return null;
        }
    }

    private static async Task<JsonElement?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            var body = await JsonDocument.ParseAsync(request.Body);
            return body.RootElement.ValueKind == JsonValueKind.Object ? body.RootElement : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } json && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static IEnumerable<JsonElement> Conditions(JsonElement lap) =>
        lap.TryGetProperty("coverage", out var coverage) && coverage.ValueKind == JsonValueKind.Object
        && coverage.TryGetProperty("conditions", out var conditions) && conditions.ValueKind == JsonValueKind.Array
            ? conditions.EnumerateArray()
            : [];

    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string StateOf(Artifact artifact, DateTimeOffset now) =>
        artifact.Content is not null ? "READY" : now >= artifact.ExpiresAtUtc ? "EXPIRED" : "RESERVED";

    private static object ArtifactView(Artifact artifact, DateTimeOffset now) => new
    {
        artifactId = artifact.Id,
        state = StateOf(artifact, now),
        format = artifact.Format,
        digestSha256 = artifact.DigestSha256,
        sizeBytes = artifact.SizeBytes,
        expiresAtUtc = artifact.ExpiresAtUtc.ToString("O"),
    };

    private static IResult Data(int status, object data) => Results.Json(new { data }, statusCode: status);

    private static IResult Error(int status, string code) => Results.Json(new { success = false, code }, statusCode: status);

    private sealed class BackendState(TimeSpan reservationLifetime)
    {
        public TimeSpan ReservationLifetime { get; } = reservationLifetime;
        public DateTimeOffset Now => DateTimeOffset.UtcNow;
        public Dictionary<(Guid Owner, string Key), Artifact> Reservations { get; } = new();
        public Dictionary<Guid, Artifact> Artifacts { get; } = new();
        public Dictionary<(Guid Owner, Guid Attempt, Guid ClientSubmissionId), Submission> Submissions { get; } = new();
        public Dictionary<(Guid Owner, Guid Attempt), int> BestLapTimeMs { get; } = new();
        public Dictionary<(Guid Owner, Guid Attempt, Guid RequestId), Anchor> Anchors { get; } = new();
        public Dictionary<(Guid Owner, Guid SessionId), JsonElement> Sessions { get; } = new();
        public List<Deletion> Deletions { get; } = new();
    }

    private sealed class Artifact(Guid id, Guid owner, string format, string digestSha256, long sizeBytes, DateTimeOffset expiresAtUtc)
    {
        public Guid Id { get; } = id;
        public Guid Owner { get; } = owner;
        public string Format { get; } = format;
        public string DigestSha256 { get; } = digestSha256;
        public long SizeBytes { get; } = sizeBytes;
        public DateTimeOffset ExpiresAtUtc { get; } = expiresAtUtc;
        public byte[]? Content { get; set; }
        public Guid? SubmittedBy { get; set; }
    }

    private sealed record Submission(string RequestBody, object View);

    private sealed record Anchor(string Nonce, string Q0, object View);

    private sealed record Deletion(Guid Owner, Guid SessionId, long Sequence);
}
