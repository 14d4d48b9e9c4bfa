/*
 * Gathers three version values for a running simulator process and reports them only when all are
 * present. Observe resolves the process image path and takes its directory as the installation. It
 * then reads a version string from a shared-memory block, the product version of dwrite.dll in
 * that directory, and a build number from a version.ini under the user's Documents folder. Each
 * source is an injected delegate: CreateDefault wires readers that turn exceptions into null, and
 * tests can supply their own. Missing data yields null rather than an error, so callers can retry.
 */
using System.Diagnostics;
using System.Text;
using System.IO.MemoryMappedFiles;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Observes already-valid AC/CSP build evidence. It owns no subscription or
/// qualification state, so reading these immutable artifacts cannot gate competition.
/// </summary>
public sealed class AcBuildObserver
{
    private readonly Func<int, string?> _processImagePath;
    private readonly Func<string?> _staticAcVersion;
    private readonly Func<string, string?> _fileProductVersion;
    private readonly Func<string?> _cspVersionIni;

    public AcBuildObserver(Func<int, string?> processImagePath, Func<string?> staticAcVersion,
        Func<string, string?> fileProductVersion, Func<string?> cspVersionIni)
    {
        _processImagePath = processImagePath;
        _staticAcVersion = staticAcVersion;
        _fileProductVersion = fileProductVersion;
        _cspVersionIni = cspVersionIni;
    }

    public static AcBuildObserver CreateDefault() => new(
        ReadProcessImagePath,
        ReadStaticAcVersion,
        path =>
        {
            try { return FileVersionInfo.GetVersionInfo(path).ProductVersion; }
            catch (Exception) { return null; }
        },
        () =>
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "Assetto Corsa", "cfg", "extension", "state", "version.ini");
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception) { return null; }
        });

    /// <returns>Complete current builds, or <see langword="null"/> for the retryable unobserved case.</returns>
    public ObservedBuilds? Observe(int processId)
    {
        var root = Clean(_processImagePath(processId));
        // A null path, or one with no directory part, ends observation before any other source is
        // read.
        if (Path.GetDirectoryName(root) is not { } installation) return null;
        var ac = Clean(_staticAcVersion());
        var csp = Clean(_fileProductVersion(Path.Combine(installation, "dwrite.dll")));
        var cspBuild = ParseBuild(_cspVersionIni());
        // Any single missing value returns null instead of a partial result.
        return ac is null || csp is null || cspBuild is null ? null : new ObservedBuilds(ac, csp, cspBuild);
    }

    public static string? ParseBuild(string? ini)
    {
        if (string.IsNullOrWhiteSpace(ini)) return null;
        var inVersion = false;
        foreach (var item in ini.Split('\n'))
        {
            var line = item.Trim();
            // Every section header resets the flag, so BUILD= counts only inside a [VERSION]
            // section; for example, "[VERSION]\nBUILD= 2144" yields "2144".
            if (line.StartsWith('[')) inVersion = string.Equals(line, "[VERSION]", StringComparison.OrdinalIgnoreCase);
            else if (inVersion && line.StartsWith("BUILD=", StringComparison.OrdinalIgnoreCase))
            {
                var build = line["BUILD=".Length..].Trim();
                // The first BUILD= line in the section decides the result: 1 to 9 ASCII digits are
                // returned, and anything else gives null without looking further.
                return build.Length is > 0 and <= 9 && build.All(char.IsAsciiDigit) ? build : null;
            }
        }
        return null;
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? ReadProcessImagePath(int processId) =>
        BoundProcessIdentity.ImagePath(processId);

    private static string? ReadStaticAcVersion()
    {
        try
        {
            using var file = MemoryMappedFile.OpenExisting(@"Local\acpmf_static", MemoryMappedFileRights.Read);
            using var view = file.CreateViewAccessor(0, 60, MemoryMappedFileAccess.Read);
            const int offset = 30;
            var bytes = new byte[60];
            view.ReadArray(0, bytes, 0, bytes.Length);
            // Of the 60 bytes read, the 30 starting at offset 30 are decoded as UTF-16, giving at
            // most 15 characters that are cut at the first NUL.
            var text = Encoding.Unicode.GetString(bytes, offset, 30);
            var end = text.IndexOf('\0');
            return end >= 0 ? text[..end] : text;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
