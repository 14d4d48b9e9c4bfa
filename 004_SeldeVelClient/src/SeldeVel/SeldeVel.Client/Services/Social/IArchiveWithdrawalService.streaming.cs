using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.AbstractModel;
using SeldeVel.Shared.Telemetry.SetupPayload.Validation;
using SeldeVel.Shared.Utils;
using Microsoft.Data.Sqlite;
namespace SeldeVel.Client.Services.Social;
