/*
 * Tests for shared local-app helpers: simulator id mapping, decoding text from simulator memory,
 * agent version matching, the SQLite action outbox and the HTTP sender for saved-delivery
 * acknowledgements. The outbox test runs on an in-memory SQLite connection. The acknowledgement
 * test replaces the network with Answer, a handler that returns a canned response for each
 * request.
 */
using System.Net;
using System.Text;
using Microsoft.Data.Sqlite;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Utilities;

namespace SeldeVel.Tests;

public sealed class SharedLocalAppTests
{
    [Fact]
    public void SessionSimulatorIdsAndCatalogueIdsMapBothWays()
    {
        // Session ids such as AssettoCorsa map to catalogue ids; an id already in catalogue form
        // stays, an unknown one is only trimmed, and null becomes empty.
        Assert.Equal("assetto_corsa", SimulatorIdMap.ToCatalogId("AssettoCorsa"));
        Assert.Equal("lmu", SimulatorIdMap.ToCatalogId("LeMansUltimate"));
        Assert.Equal("pista_motorsport", SimulatorIdMap.ToCatalogId("pista_motorsport"));
        Assert.Equal("AMS2", SimulatorIdMap.ToSessionSimulatorId("ams2"));
        // A filter label converts back to the session id F125.
        Assert.Equal("F125", SimulatorIdMap.FromFilterLabel(SimulatorIdMap.ToFilterLabel("f1_25")));
        Assert.Equal("Le Mans Ultimate", SimulatorIdMap.ToDisplayName("LeMansUltimate"));
        Assert.Equal("SomeOtherSim", SimulatorIdMap.ToCatalogId(" SomeOtherSim "));
        Assert.Equal("", SimulatorIdMap.ToCatalogId(null));
        Assert.True(SimulatorCatalog.IsF1Title(SimulatorIdMap.ToCatalogId("F124")));
        Assert.False(SimulatorCatalog.IsF1Title("assetto_corsa"));
        // Every catalogue entry must come back unchanged after a trip to its session id and back.
        Assert.All(SimulatorCatalog.All, entry => Assert.Equal(entry.Id, SimulatorIdMap.ToCatalogId(SimulatorIdMap.ToSessionSimulatorId(entry.Id))));
    }

    [Fact]
    public void TextFromSimulatorMemoryAndOldStoresIsDecodedAndRepaired()
    {
        // Two 32-byte slots, as fixed-width strings in memory; the zero bytes left in each slot
        // end its string.
        var slots = new byte[64];
        Encoding.UTF8.GetBytes("Interlagos").CopyTo(slots, 0);
        Encoding.UTF8.GetBytes("São Paulo").CopyTo(slots, 32);
        Assert.Equal("Interlagos", TextEncodingHelper.ReadNullTerminatedUtf8(slots, 0, 32));
        Assert.Equal("São Paulo", TextEncodingHelper.ReadNullTerminatedUtf8(slots, 32, 32));
        // Starting at the buffer's end gives an empty string instead of throwing.
        Assert.Equal("", TextEncodingHelper.ReadNullTerminatedUtf8(slots, 64));

        // UTF-8 text misread as single-byte characters is repaired, while a lone Ã that forms no
        // such pair is left as is; Sanitize also trims and removes control characters.
        Assert.Equal("São Paulo", TextEncodingHelper.FixMojibake("SÃ£o Paulo"));
        Assert.Equal("Ã", TextEncodingHelper.FixMojibake("Ã"));
        Assert.Equal("Nürburgring", TextEncodingHelper.Sanitize(" NÃ¼rburgring\u0001 "));
    }

    [Fact]
    public void AgentAndClientVersionsAreComparedWithoutBuildMetadata()
    {
        // Build metadata after + is ignored and a missing patch number matches 0; a different
        // patch or a pre-release tag is incompatible, and a dev build is accepted.
        Assert.True(AgentCompatibility.IsCompatible("1.4.0+sha.abc", "1.4"));
        Assert.False(AgentCompatibility.IsCompatible("1.4.1", "1.4.0"));
        Assert.False(AgentCompatibility.IsCompatible("1.4.0-beta", "1.4.0"));
        Assert.True(AgentCompatibility.IsCompatible("dev", "1.4.0"));
    }

    [Fact]
    public async Task OutboxOperationsAreListedPerOriginAndCompletedOnlyWhenUnchanged()
    {
        // The in-memory database lives only as long as this open connection.
        await using var connection = new SqliteConnection("Data Source=:memory:");
        await connection.OpenAsync();
        // Creates the outbox tables before any operation is enqueued.
        await LocalActionOutbox.InitializeWriterAsync(connection);
        var account = Guid.NewGuid();
        var created = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Two operations for the same account and kind, bound to different service origins.
        var first = LocalActionOutbox.PendingOperation.Create(account, Guid.NewGuid(), "challenge.lap.submit", "lap-1",
            "{\"clientSubmissionId\":\"a\"}", "http://127.0.0.1:5080/", created);
        var other = LocalActionOutbox.PendingOperation.Create(account, Guid.NewGuid(), "challenge.lap.submit", "lap-2",
            "{}", "https://api.seldevel.example", created);
        await using (var tx = connection.BeginTransaction())
        {
            await LocalActionOutbox.EnqueueOperationAsync(connection, tx, first);
            // Enqueuing the same operation twice is accepted, and only one entry for it is listed
            // later.
            await LocalActionOutbox.EnqueueOperationAsync(connection, tx, first);
            await LocalActionOutbox.EnqueueOperationAsync(connection, tx, other);
            await tx.CommitAsync();
        }
        await using (var tx = connection.BeginTransaction())
        {
            // Reusing an operation id with a different payload is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => LocalActionOutbox.EnqueueOperationAsync(connection, tx,
                LocalActionOutbox.PendingOperation.Create(account, first.OperationId, first.OperationKind, "lap-1", "{}", first.ServiceOrigin, created)));
        }

        // Listing filters by origin; the trailing slash in first's origin does not stop it from
        // matching.
        var listed = await LocalActionOutbox.ListOperationsAsync(connection, account, "challenge.lap.submit", 64, "http://127.0.0.1:5080");
        var entry = Assert.Single(listed);
        Assert.Equal(first.PayloadDigestSha256, entry.PayloadDigestSha256);
        // Completion checks the stored payload: a copy with a changed payload is not completed,
        // while the exact entry is.
        Assert.False(await LocalActionOutbox.CompleteOperationAsync(connection, entry with { PayloadJson = "{}" }));
        Assert.True(await LocalActionOutbox.CompleteOperationAsync(connection, entry));
        // Once first is completed, only one entry remains across all origins.
        Assert.Single(await LocalActionOutbox.ListOperationsAsync(connection, account, "challenge.lap.submit"));
    }

    /// <summary>
    /// Passes each request to the given function and sets RequestMessage on the response, so code
    /// reading it sees the original request.
    /// </summary>
    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = respond(request);
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task SavedDeliveryAcknowledgementOutcomesFollowTheServerAnswer()
    {
        const string origin = "http://127.0.0.1:5080";
        var delivery = Guid.NewGuid();
        var entry = new LocalActionOutbox.SavedDeliveryAck(Guid.NewGuid(), delivery,
            new DeliverySavedAcknowledgementRequest { AckId = Guid.NewGuid(), LocalSavedCopyId = Guid.NewGuid(), DigestSha256 = new string('c', 64) },
            origin);
        // Sends the fixed entry through a client wired to Answer; the token and target origin can
        // be overridden per case.
        Task<DeliveryAcknowledgementResult> Send(Func<HttpRequestMessage, HttpResponseMessage> respond, string token = "t", string at = origin)
            => DeliveryAcknowledgementHttp.SendAsync(new HttpClient(new Answer(respond)), at, token, entry);

        // A success envelope whose data echoes the delivery id with the state saved counts as
        // completed.
        var saved = await Send(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent($$$"""{"success":true,"serverTimeUtc":"2025-01-01T00:00:00Z","data":{"deliveryId":"{{{delivery}}}","state":"saved"}}""",
                Encoding.UTF8, "application/json"),
        });
        Assert.Equal(DeliveryAcknowledgementOutcome.Completed, saved.Outcome);
        Assert.Equal(PersonalDeliveryState.Saved, saved.Response!.State);

        // A 503 with Retry-After of 30 seconds is retryable and carries that delay.
        var busy = await Send(_ =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
            return response;
        });
        Assert.Equal((DeliveryAcknowledgementOutcome.Retryable, TimeSpan.FromSeconds(30)), (busy.Outcome, busy.RetryAfter));
        // A 401 asks for authentication, a 409 is a rejection, and a success body without data is
        // an invalid response.
        Assert.Equal(DeliveryAcknowledgementOutcome.AuthenticationRequired, (await Send(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized))).Outcome);
        Assert.Equal(DeliveryAcknowledgementOutcome.Rejected, (await Send(_ => new HttpResponseMessage(HttpStatusCode.Conflict))).Outcome);
        Assert.Equal(DeliveryAcknowledgementOutcome.InvalidResponse, (await Send(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("{\"success\":true}", Encoding.UTF8, "application/json"),
        })).Outcome);
        // Aiming at an origin other than the one the entry was saved for gives UnboundService; the
        // throwing responder shows that no request is sent.
        Assert.Equal(DeliveryAcknowledgementOutcome.UnboundService,
            (await Send(_ => throw new InvalidOperationException("not sent"), at: "https://api.seldevel.example")).Outcome);
    }
}
