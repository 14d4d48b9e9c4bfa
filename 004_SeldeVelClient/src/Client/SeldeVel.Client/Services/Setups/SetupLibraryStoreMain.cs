using System.Text.Json;

namespace SeldeVel.Client.Services.Setups;
