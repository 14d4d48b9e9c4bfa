using System.Security.Cryptography;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.Runtime;

namespace SeldeVel.Client.Services.Social;
