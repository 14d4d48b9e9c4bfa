namespace SeldeVel.Client.Services.Social;
