/*
 * Wraps a saved reference lap for a list and gives it a one-line label.
 */
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Social;

namespace SeldeVel.Client.ViewModels;

public sealed class SavedReferenceItem
{
    public SavedReferenceItem(SavedLapEntry entry)
    {
        Entry = entry;
    }

    public SavedLapEntry Entry { get; }

    public bool CanOpen => Entry.FileAvailable;

    /// <summary>
    /// A lap of 83456 ms shows as 1:23.456. A blank author, or any profile other than "extended",
    /// falls back to localized text, and a missing file adds a note at the end.
    /// </summary>
    public string Label => $"{TimeSpan.FromMilliseconds(Entry.LapTimeMs):m\\:ss\\.fff} · {(string.IsNullOrWhiteSpace(Entry.AuthorName) ? Loc.T("diary.social.unknownAuthor") : Entry.AuthorName)} · {(Entry.CaptureProfile == "extended" ? Loc.T("diary.social.profileExtended") : Loc.T("diary.social.profileReduced"))}{(Entry.FileAvailable ? "" : " · " + Loc.T("diary.social.fileMissing"))}";
}
