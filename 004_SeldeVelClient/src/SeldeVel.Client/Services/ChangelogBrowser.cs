using System.Diagnostics;
using SeldeVel.Client.Localization;
using Velopack.Locators;

namespace SeldeVel.Client.Services;

/// <summary>
/// Shows the release notes packaged with the installed version (Velopack keeps them with the local full package)
/// in the default browser.
/// </summary>
public static class ChangelogBrowser
{
    public static bool TryOpen(out string error)
    {
        error = string.Empty;
        try
        {
            // Current is read only once a locator is set. With no locator, no local full package
            // or no notes, the user gets the unavailable message instead.
            var notes = VelopackLocator.IsCurrentSet ? VelopackLocator.Current.GetLatestLocalFullPackage()?.NotesHTML : null;
            if (string.IsNullOrWhiteSpace(notes))
            {
                error = Loc.T("settings.changelogUnavailable");
                return false;
            }

            // The file name is fixed, so each call overwrites the previous copy in the temp
            // folder.
            var path = Path.Combine(Path.GetTempPath(), "SeldeVel-changelog.html");
            File.WriteAllText(path, notes);
            // UseShellExecute hands the .html to its associated program, normally the default
            // browser.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, such as a write error or a failed launch, comes back as the exception
            // message and is never thrown.
            error = ex.Message;
            return false;
        }
    }
}
