using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Utils;

namespace SeldeVel.Client.Services.Social;
