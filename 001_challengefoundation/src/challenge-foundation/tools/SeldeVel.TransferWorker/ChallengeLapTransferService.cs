namespace SeldeVel.TransferWorker;

using System.Net.Http.Headers;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry.Storage;

public static class ChallengeTransferStages
{
    public const string New = "new";
    public const string Exported = "exported";
    public const string Reserved = "reserved";
    public const string Uploaded = "uploaded";
    public const string Done = "done";
    public const string Quarantined = "quarantined";
}
