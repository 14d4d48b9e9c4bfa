/*
 * Turns a pilot profile fetched through IPilotProfiles into a display-ready VisitedProfile.
 * PilotProfileLoader.LoadAsync requests the profile and maps the response to a load state. On
 * success it hands the model to VisitedProfile.From, which flattens hardware JSON into strings and
 * localizes the result rows.
 */
using System.Globalization;
using System.Text.Json;
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.Services.Social;

public sealed record VisitedProfile(
    string Nickname,
    string FullName,
    bool ShowsName,
    string Country,
    string Bio,
    string JoinedText,
    string AvatarUrl,
    bool HasPcSection,
    bool HasSimRigSection,
    IReadOnlyDictionary<string,string> Pc,
    IReadOnlyDictionary<string,string> SimRig,
    bool IsSelf,
    IReadOnlyList<PilotResultRow> Results,
    SocialRelationshipModel Relationship)
{
    /// <summary>
    /// Arrays are joined recursively, so [1,"a"] becomes "1, a". Objects and null become an empty
    /// string.
    /// </summary>
    private static string Text(JsonElement value)=>value.ValueKind switch
    {
        JsonValueKind.String=>value.GetString()??string.Empty,
        JsonValueKind.True=>"true",
        JsonValueKind.False=>"false",
        JsonValueKind.Number=>value.GetRawText(),
        JsonValueKind.Array=>string.Join(", ",value.EnumerateArray().Select(Text)),
        _=>string.Empty
    };
    /// <summary>
    /// A null source gives an empty dictionary, but the Has*Section flags are taken from the raw
    /// values, so an empty hardware object still shows its section.
    /// </summary>
    private static Dictionary<string,string> Flat(Dictionary<string,JsonElement>? source)=> source==null? new(): source.ToDictionary(pair=>pair.Key,pair=>Text(pair.Value));

    public static VisitedProfile From(PilotProfileModel model)
    {
        var profile=model.Profile;
        var shows=profile.FirstName!=null||profile.LastName!=null;
        // Only the exact status "official" is labelled official. Every other value shows as
        // provisional.
        var results=model.Results.Select(result=>new PilotResultRow(result.ChallengeId,result.Title,Loc.T("profile.results.position",result.Position,result.TotalEntries),ViewModels.Challenges.ChallengesViewModel.FormatLap(result.LapTimeMs),result.State,result.RankingStatus=="official"?Loc.T("profile.results.official"):Loc.T("profile.results.provisional"))).ToList();
        return new VisitedProfile(profile.Nickname,shows?(profile.FirstName+" "+profile.LastName).Trim():string.Empty,shows,profile.Country??string.Empty,profile.Bio??string.Empty,profile.JoinedAt?.ToString("MMMM yyyy",CultureInfo.CurrentCulture)??string.Empty,profile.AvatarUrl??string.Empty,profile.PcHardware!=null,profile.SimRigHardware!=null,Flat(profile.PcHardware),Flat(profile.SimRigHardware),model.IsSelf,results,model.Relationship);
    }
}

public sealed class PilotProfileLoader(IPilotProfiles source)
{
    public async Task<(PilotProfileLoadState State,VisitedProfile? Profile)> LoadAsync(Guid pilotId,CancellationToken cancellationToken=default)
    {
        // An empty id returns without calling the source.
        if(pilotId==Guid.Empty)return(PilotProfileLoadState.NotAvailable,null);
        var result=await source.PilotProfileAsync(pilotId,cancellationToken).ConfigureAwait(false);
        if(result!=null&&result.Success&&result.Data!=null)return(PilotProfileLoadState.Loaded,VisitedProfile.From(result.Data));
        // UNAUTHENTICATED maps to SignedOut and NOT_FOUND to NotAvailable. Any other code is
        // Failed.
        return result.Code switch{"UNAUTHENTICATED"=>(PilotProfileLoadState.SignedOut,null),"NOT_FOUND"=>(PilotProfileLoadState.NotAvailable,null),_=>(PilotProfileLoadState.Failed,null)};
    }
}
