using System.Security.Cryptography;
using SeldeVel.Client.Services.Agent;
using SeldeVel.Client.Services.Auth;
using SeldeVel.Client.Services.Hub;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Runtime;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Cleanup;
