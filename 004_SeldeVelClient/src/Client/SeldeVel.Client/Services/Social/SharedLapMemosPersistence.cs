using SeldeVel.Client.Services.Auth;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Client.Services.Social;
