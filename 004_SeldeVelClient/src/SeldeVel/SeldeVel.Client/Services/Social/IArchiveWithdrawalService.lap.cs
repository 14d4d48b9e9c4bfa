using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Social;
