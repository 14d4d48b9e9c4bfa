using System.Security.Cryptography;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Client.Services.Social;
