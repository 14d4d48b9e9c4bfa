/*
 * Installs three embedded capture files into the game's apps/lua/SeldeVelCapture folder and
 * records their SHA-256 hashes in a hidden state file. It also manages an endpoint.json descriptor
 * under the Assetto Corsa documents folder. EnsureInstalledAsync refuses to run while the game is
 * running and checks that the root contains acs.exe and that the path has no reparse points. A
 * fresh install is written into a staging folder that is then moved into place. An existing folder
 * is accepted only if it holds exactly the recorded files with unchanged hashes; it is then left
 * alone or overwritten file by file, with the state file written last. Folders, descriptors or
 * files that are not owned by this code cause a CspIntegrationConflictException instead of being
 * overwritten.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Security.Cryptography;

namespace SeldeVel.Client.Services.Challenges;

public sealed class CspIntegrationProvisioner
{
    /// <summary>
    /// This name is used as the install folder, the documents state folder and the staging prefix,
    /// and it must match the AppId stored in the state file.
    /// </summary>
    public const string AppId = "SeldeVelCapture";
    /// <summary>
    /// This version is stored in the state file and returned in the result. The decision to update
    /// compares only the file hashes, never this version.
    /// </summary>
    public const string PackageVersion = "0.1.6";
    /// <summary>
    /// A folder counts as managed only if this file is present, and it is the one extra entry
    /// allowed beside the recorded files.
    /// </summary>
    private const string ManagedStateName = ".seldevel-managed.json";
    /// <summary>
    /// A descriptor whose "kind" property holds one of these values, compared exactly, is treated
    /// as owned and may be deleted.
    /// </summary>
    private static readonly HashSet<string> DescriptorKinds = new(StringComparer.Ordinal)
    {
        "seldevel-csp-competition-endpoint",
        "seldevel-csp-personal-endpoint",
    };
    private static readonly string[] PackageFileNames = ["manifest.ini", "SeldeVelCapture.lua", "capture.lua"];
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly Func<bool> _isAssettoCorsaRunning;
    private readonly IReadOnlyDictionary<string, byte[]> _package;

    /// <summary>
    /// Both dependencies can be passed in place of the process check and the embedded resources. In
    /// either case the package must hold exactly the three names: a missing capture.lua or a fourth
    /// file throws.
    /// </summary>
    public CspIntegrationProvisioner(Func<bool>? isAssettoCorsaRunning = null, IReadOnlyDictionary<string, byte[]>? package = null)
    {
        _isAssettoCorsaRunning = isAssettoCorsaRunning ?? IsAssettoCorsaRunning;
        _package = package ?? LoadEmbeddedPackage();
        // Requiring a count of three and all three names present rules out extra keys as well as
        // missing ones.
        if (_package.Count != PackageFileNames.Length || PackageFileNames.Any(name => !_package.ContainsKey(name)))
            throw new InvalidOperationException("The embedded CSP capture package is incomplete.");
    }

    public async Task<CspIntegrationProvisionResult> EnsureInstalledAsync(
        string assettoCorsaRoot,
        string? assettoCorsaDocumentsRoot = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_isAssettoCorsaRunning())
            throw new InvalidOperationException("Assetto Corsa must be closed before provisioning the CSP integration.");

        var acRoot = ValidateAcRoot(assettoCorsaRoot);
        var destination = Path.Combine(acRoot, "apps", "lua", AppId);
        ValidateExistingAncestors(acRoot, destination);

        // These are the lowercase hex SHA-256 hashes of the bundled files, keyed by file name.
        // They are compared with the hashes the state file recorded on disk.
        var expected = _package.ToDictionary(pair => pair.Key, pair => Sha256(pair.Value), StringComparer.Ordinal);
        var state = new ManagedPackageState(AppId, PackageVersion, expected);
        CspIntegrationProvisionStatus status;

        if (!Directory.Exists(destination))
        {
            var parent = Path.GetDirectoryName(destination)!;
            Directory.CreateDirectory(parent);
            // This check runs again after CreateDirectory because the parent folders may only
            // exist now.
            ValidateExistingAncestors(acRoot, parent);
            // The GUID makes the hidden staging name unique. Writing everything there and then
            // making one Move means the destination is either missing or complete.
            var staging = Path.Combine(parent, $".{AppId}.{Guid.NewGuid():N}.tmp");
            try
            {
                Directory.CreateDirectory(staging);
                await WritePackageAsync(staging, state, cancellationToken).ConfigureAwait(false);
                Directory.Move(staging, destination);
            }
            finally
            {
                // The staging folder still exists only if writing or moving failed or was
                // cancelled. After a successful Move it is gone.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
            status = CspIntegrationProvisionStatus.Installed;
        }
        else
        {
            var currentState = await ReadAndValidateManagedStateAsync(destination, cancellationToken).ConfigureAwait(false);
            // Checks the disk against the hashes in the state file, not the new package, so
            // changes made outside this code are caught even when the package has not changed.
            ValidateManagedDirectory(destination, currentState);
            if (HashesEqual(currentState.Files, expected))
            {
                status = CspIntegrationProvisionStatus.AlreadyCurrent;
            }
            else
            {
                // Each file is replaced through a temporary file. The state file is written only
                // after every file has been replaced, so it describes the new contents only once
                // they are all in place.
                foreach (var file in _package)
                    await WriteFileAtomicallyAsync(Path.Combine(destination, file.Key), file.Value, cancellationToken).ConfigureAwait(false);
                await WriteStateAtomicallyAsync(destination, state, cancellationToken).ConfigureAwait(false);
                status = CspIntegrationProvisionStatus.Updated;
            }
        }

        // Runs after both install and update, and checks again that the game is not running.
        var descriptorPath = PrepareDescriptorPath(assettoCorsaDocumentsRoot);
        return new CspIntegrationProvisionResult(status, destination, descriptorPath, PackageVersion);
    }

    public string PrepareDescriptorPath(string? assettoCorsaDocumentsRoot = null)
    {
        if (_isAssettoCorsaRunning())
            throw new InvalidOperationException("Assetto Corsa must be closed before rotating the CSP descriptor.");

        var documentsRoot = Path.GetFullPath(assettoCorsaDocumentsRoot
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Assetto Corsa"));
        if (!Path.IsPathFullyQualified(documentsRoot))
            throw new ArgumentException("Documents root must be absolute.");

        var stateDirectory = Path.Combine(
            documentsRoot,
            "cfg", "extension", "state", "lua", "app", AppId);
        // The ancestor check runs before the folder is created and again after, so folders created
        // here are checked too.
        ValidateExistingAncestors(documentsRoot, stateDirectory);
        Directory.CreateDirectory(stateDirectory);
        ValidateExistingAncestors(documentsRoot, stateDirectory);

        var descriptorPath = Path.Combine(stateDirectory, "endpoint.json");
        if (File.Exists(descriptorPath))
        {
            // An existing descriptor is deleted only if its kind shows ownership, whatever its
            // nonce. This way the caller always gets a path with no file at it.
            if (!IsOwnedDescriptor(descriptorPath, null))
                throw new CspIntegrationConflictException("The existing CSP descriptor is not owned by SeldeVel.");
            File.Delete(descriptorPath);
        }

        return descriptorPath;
    }

    public void ClearDescriptor(string descriptorPath, string? expectedNonce = null)
    {
        if (string.IsNullOrWhiteSpace(descriptorPath) || !Path.IsPathFullyQualified(descriptorPath))
            throw new ArgumentException("Descriptor path must be absolute.", nameof(descriptorPath));
        if (!File.Exists(descriptorPath)) return;
        // With a nonce, the descriptor must also carry that sessionNonce. A descriptor left by
        // another session with a different nonce throws instead of being deleted, while a missing
        // file is ignored.
        if (!IsOwnedDescriptor(descriptorPath, expectedNonce))
            throw new CspIntegrationConflictException("The CSP descriptor changed or is not owned by SeldeVel.");
        File.Delete(descriptorPath);
    }

    private async Task WritePackageAsync(string directory, ManagedPackageState state, CancellationToken cancellationToken)
    {
        // Only used for the staging folder, which nothing else sees yet, so the files are written
        // directly there.
        foreach (var file in _package)
            await File.WriteAllBytesAsync(Path.Combine(directory, file.Key), file.Value, cancellationToken).ConfigureAwait(false);
        await File.WriteAllBytesAsync(
            Path.Combine(directory, ManagedStateName),
            JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions),
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ManagedPackageState> ReadAndValidateManagedStateAsync(string directory, CancellationToken cancellationToken)
    {
        var statePath = Path.Combine(directory, ManagedStateName);
        if (!File.Exists(statePath))
            throw new CspIntegrationConflictException("An unmanaged CSP app already uses the SeldeVelCapture directory.");

        ManagedPackageState? state;
        try
        {
            var bytes = await File.ReadAllBytesAsync(statePath, cancellationToken).ConfigureAwait(false);
            state = JsonSerializer.Deserialize<ManagedPackageState>(bytes, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new CspIntegrationConflictException("The managed CSP package state is invalid: " + ex.GetType().Name + ".");
        }

        // The state must name this app and list at least one file. The listed names, not
        // PackageFileNames, decide what ValidateManagedDirectory accepts.
        if (state == null || state.AppId != AppId || state.Files == null || state.Files.Count == 0)
            throw new CspIntegrationConflictException("The managed CSP package state is invalid.");
        return state;
    }

    private static void ValidateManagedDirectory(string directory, ManagedPackageState state)
    {
        var allowed = state.Files.Keys.Append(ManagedStateName).ToHashSet(StringComparer.Ordinal);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.TopDirectoryOnly))
        {
            // Any subfolder, reparse point or name that is neither a recorded file nor the state
            // file makes the whole folder count as unmanaged.
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0 ||
                Directory.Exists(entry) ||
                !allowed.Contains(Path.GetFileName(entry)))
            {
                throw new CspIntegrationConflictException("The managed CSP app directory contains an unexpected entry.");
            }
        }
        foreach (var file in state.Files)
        {
            var path = Path.Combine(directory, file.Key);
            if (!File.Exists(path) || !string.Equals(Sha256(File.ReadAllBytes(path)), file.Value, StringComparison.Ordinal))
                throw new CspIntegrationConflictException("A managed CSP integration file was modified outside SeldeVel.");
        }
    }

    private static async Task WriteFileAtomicallyAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        // The temporary file sits beside the target, so File.Move with overwrite replaces the
        // target in one step. The finally block removes it only if the move never happened.
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static Task WriteStateAtomicallyAsync(string directory, ManagedPackageState state, CancellationToken cancellationToken)
        => WriteFileAtomicallyAsync(Path.Combine(directory, ManagedStateName), JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions), cancellationToken);

    private static string ValidateAcRoot(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
            throw new ArgumentException("Assetto Corsa root must be absolute.", nameof(value));
        // Trimming the trailing separator keeps the later prefix checks consistent, so "C:\AC\"
        // and "C:\AC" become the same root.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
        if (!Directory.Exists(fullPath) || !File.Exists(Path.Combine(fullPath, "acs.exe")))
            throw new DirectoryNotFoundException("Assetto Corsa root must contain acs.exe.");
        if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Assetto Corsa root cannot be a reparse point.");
        return fullPath;
    }

    private static void ValidateExistingAncestors(string root, string target)
    {
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var targetFull = Path.GetFullPath(target);
        // The separator is appended so that a sibling such as C:\ACX does not pass as being under
        // C:\AC. The comparison ignores case.
        if (!targetFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(targetFull, rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("CSP integration path escapes its expected root.");
        }
        // Walks up from the target to the root. For example, for C:\AC\apps\lua\SeldeVelCapture it
        // checks that folder, then C:\AC\apps\lua, then C:\AC\apps, and stops at C:\AC without
        // checking it. Parts that do not exist yet are skipped.
        for (var current = targetFull; !string.Equals(current, rootFull, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current) ?? throw new InvalidDataException("Invalid CSP integration path."))
        {
            if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("CSP integration path contains a reparse point.");
        }
    }

    private static bool IsOwnedDescriptor(string path, string? expectedNonce)
    {
        try
        {
            // Any failure to read or parse, including a "kind" that is not a string, ends in the
            // catch and counts as not owned.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            if (!(root.TryGetProperty("kind", out var kindElement) &&
                kindElement.GetString() is { } kind &&
                DescriptorKinds.Contains(kind)))
                return false;
            if (expectedNonce == null)
                return true;
            return root.TryGetProperty("sessionNonce", out var nonceElement) &&
                nonceElement.GetString() == expectedNonce;
        }
        catch
        {
            return false;
        }
    }

    private static IReadOnlyDictionary<string, byte[]> LoadEmbeddedPackage()
    {
        var assembly = typeof(CspIntegrationProvisioner).Assembly;
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in PackageFileNames)
        {
            // Resource names are "SeldeVel.CspCapture." followed by the file name, and a missing
            // one throws.
            using var stream = assembly.GetManifestResourceStream("SeldeVel.CspCapture." + name)
                ?? throw new InvalidOperationException("Missing embedded CSP capture resource: " + name + ".");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            result[name] = memory.ToArray();
        }
        return result;
    }

    /// <summary>
    /// The maps are equal only if they have the same count and each left key exists on the right
    /// with the same hash text, compared ordinally.
    /// </summary>
    private static bool HashesEqual(
        IReadOnlyDictionary<string, string> left,
        IReadOnlyDictionary<string, string> right) =>
        left.Count == right.Count && left.All(pair =>
            right.TryGetValue(pair.Key, out var other) && other == pair.Value);

    /// <summary>
    /// Gives 64 lowercase hex characters, the same format as the hashes stored in the state file,
    /// so plain string comparison works.
    /// </summary>
    private static string Sha256(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static bool IsAssettoCorsaRunning() =>
        System.Diagnostics.Process.GetProcessesByName("acs").Length > 0 ||
        System.Diagnostics.Process.GetProcessesByName("acs_x86").Length > 0 ||
        System.Diagnostics.Process.GetProcessesByName("AssettoCorsa").Length > 0;

    /// <summary>
    /// Stored as camelCase JSON (appId, packageVersion, files) and read back with the same options.
    /// </summary>
    private sealed record ManagedPackageState(
        string AppId,
        string PackageVersion,
        IReadOnlyDictionary<string, string> Files);
}
