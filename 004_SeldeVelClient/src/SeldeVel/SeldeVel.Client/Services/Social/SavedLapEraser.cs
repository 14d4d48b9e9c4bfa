using SeldeVel.Client.Services.Setups;

namespace SeldeVel.Client.Services.Social;
