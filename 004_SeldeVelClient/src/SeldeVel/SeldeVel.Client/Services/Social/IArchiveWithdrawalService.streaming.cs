using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using Microsoft.Data.Sqlite;
namespace SeldeVel.Client.Services.Social;
