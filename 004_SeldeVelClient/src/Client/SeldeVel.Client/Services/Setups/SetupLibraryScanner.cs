using System.Text.Json;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Setups;
