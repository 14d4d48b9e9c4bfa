/*
 * Keeps cleanup state for each account and service origin as one JSON file under a root directory.
 * Load and update calls on the same instance are serialized by a single semaphore, so an update's
 * read, change and write run as one step. Updates write a temporary file and then move it over the
 * target.
 */
using System.Text;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services.Cleanup;

/// <summary>Durable per-account/origin cleanup state stored as JSON files in the profile.</summary>
public sealed class FileSessionCleanupStore : ISessionCleanupStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root;
    private readonly SemaphoreSlim _gate;

    public FileSessionCleanupStore(string rootDirectory)
    {
        _root = rootDirectory;
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>The default root: the <c>cleanup</c> folder under the local app settings directory.</summary>
    public static string DefaultRoot() => Path.Combine(LocalAppSettings.DirectoryPath, "cleanup");

    private string PathFor(CleanupScope scope)
    {
        // The origin becomes its SHA-256 hex cut to 16 lowercase characters, so any origin string
        // gives a short name that is safe to use as a file name.
        string origin = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(scope.ServiceOrigin)))[..16].ToLowerInvariant();
        return Path.Combine(_root, $"{scope.AccountId:N}-{origin}.json");
    }

    public async Task<CleanupScopeState> LoadAsync(CleanupScope scope, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return Read(PathFor(scope)); }
        finally { _gate.Release(); }
    }

    public async Task<CleanupScopeState> UpdateAsync(CleanupScope scope, Func<CleanupScopeState, CleanupScopeState> change, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string path = PathFor(scope);
            // The change runs while the gate is held, and SemaphoreSlim is not reentrant, so a
            // change that calls this store again on the same instance would wait forever.
            CleanupScopeState next = change(Read(path));
            Directory.CreateDirectory(_root);
            string temp = path + ".tmp";
            // If this write is cancelled or fails, only the .tmp file is affected and the previous
            // state file stays intact.
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(next, Json), Encoding.UTF8, cancellationToken).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true); // atomic within the profile
            return next;
        }
        finally { _gate.Release(); }
    }

    private static CleanupScopeState Read(string path)
    {
        // A missing file gives a fresh default state, while a file holding JSON null throws.
        if (!File.Exists(path)) return new CleanupScopeState();
        return JsonSerializer.Deserialize<CleanupScopeState>(File.ReadAllText(path, Encoding.UTF8), Json)
               ?? throw new InvalidDataException("Invalid session cleanup state.");
    }
}
