using System.Security.Cryptography;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Cleanup;
