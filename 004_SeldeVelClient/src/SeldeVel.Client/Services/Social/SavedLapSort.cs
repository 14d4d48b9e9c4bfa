namespace SeldeVel.Client.Services.Social;

/// <summary>Orders of the saved-laps list (<see cref="SavedLapFilter.Apply"/>).</summary>
public enum SavedLapSort
{
    FastestFirst,
    SlowestFirst,
    NewestSaved,
    OldestSaved,
    AuthorAz,
    CarAz
}
