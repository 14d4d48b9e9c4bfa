/*
 * Finds the per-user data directory and reads single values from its app-settings.json. When
 * SELDEVEL_DATA_DIR is set, that directory is used. Otherwise a one-time step, guarded by a lock,
 * moves the old LocalApplicationData folder into Documents, and keeps using the old folder if the
 * move fails. The readers parse the file on each call and return a default when the file is
 * missing, cannot be parsed or holds an unexpected value. ReadBackendUrl also rewrites older files
 * in place when their stored URL is empty, invalid or a loopback address on port 8787.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SeldeVel.Shared.LocalApp;

public sealed class LocalAppSettingsDto
{
    public string? BackendUrl { get; set; }

    /// <summary>auto | extended | reduced — motor SimHub Windows lee esto en arranque (no cambiar en caliente).</summary>
    public string? AcCaptureMode { get; set; }

    /// <summary>
    /// ReadBackendUrl reads the JSON property of this name and treats a missing or non-numeric
    /// value as 0, which is below CurrentSettingsSchemaVersion.
    /// </summary>
    public int SettingsSchemaVersion { get; set; }
}

public static class LocalAppSettings
{
    public const string DefaultBackendUrl = "https://api.seldevel.example";
    /// <summary>
    /// Files below this version are checked for the backend URL migration in ReadBackendUrl. After
    /// a rewrite, the file carries this value.
    /// </summary>
    public const int CurrentSettingsSchemaVersion = 3;

    private static readonly object MigrationGate = new();
    /// <summary>
    /// Set once the migration attempt ends, whether it worked or not, so later DirectoryPath reads
    /// skip the filesystem work. It is checked both outside and inside MigrationGate.
    /// </summary>
    private static bool _legacyMigrated;
    /// <summary>
    /// Non-null only when the move failed, the old folder still exists and the Documents folder
    /// does not. DirectoryPath then returns the old folder for the rest of the process.
    /// </summary>
    private static string? _legacyFallbackPath;

    /// <summary>
    /// Environment variable that, when set, overrides the per-user data directory. Must point to an
    /// absolute directory. Used by automated tests to run against a disposable directory.
    /// Unset preserves the default data directory.
    /// </summary>
    public const string DataDirectoryEnvironmentVariable = "SELDEVEL_DATA_DIR";

    /// <summary>Ruta anterior (%LocalAppData%\MiPitwall). Solo sirve para migrar al arrancar.</summary>
    public static string LegacyLocalAppDataDirectoryPath
    {
        get
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "SeldeVel");
        }
    }

    /// <summary>Raíz de datos (app-settings.json, pending-sessions, etc.).</summary>
    public static string DirectoryPath
    {
        get
        {
            // The override is resolved again on every access. It returns before the legacy
            // migration, so with the variable set the user's existing folders are never moved.
            string? overridden = ResolveDataDirectoryOverride();
            if (overridden is not null)
            {
                return overridden;
            }

            EnsureMigratedFromLegacyLocalAppData();
            return _legacyFallbackPath ?? CanonicalDocumentsDirectoryPath;
        }
    }

    /// <summary>
    /// Whether <see cref="DataDirectoryEnvironmentVariable"/> is currently set.
    /// False when the variable is unset.
    /// </summary>
    public static bool IsDataDirectoryOverridden => Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable) is not null;

    /// <summary>
    /// Returns the overridden data directory when <see cref="DataDirectoryEnvironmentVariable"/> is
    /// set, or null when it is unset. Throws <see cref="InvalidOperationException"/> when it is set
    /// but unusable (not fully qualified, or cannot be created): the override must be explicit.
    /// </summary>
    private static string? ResolveDataDirectoryOverride()
    {
        string? configured = Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable);
        if (configured is null)
        {
            return null;
        }

        // A defined but blank value already makes IsDataDirectoryOverridden true. Here it is
        // rejected instead of quietly falling back to the default directory.
        if (string.IsNullOrWhiteSpace(configured))
        {
            throw new InvalidOperationException(
                $"{DataDirectoryEnvironmentVariable} is defined but empty.");
        }

        try
        {
            // Checked before GetFullPath so that a relative value is never resolved against the
            // current working directory.
            if (!Path.IsPathFullyQualified(configured))
            {
                throw new InvalidOperationException(
                    $"{DataDirectoryEnvironmentVariable} must be an absolute path.");
            }

            string full = Path.GetFullPath(configured);
            // Creating the directory is the usability check. Failures from this call or from
            // GetFullPath are wrapped by the last catch.
            Directory.CreateDirectory(full);
            return full;
        }
        catch (InvalidOperationException)
        {
            // Rethrown unchanged so the absolute-path message is not wrapped in the generic "not a
            // usable directory" message.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"{DataDirectoryEnvironmentVariable} is not a usable directory: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Removes any inherited <see cref="DataDirectoryEnvironmentVariable"/> and, when an override is
    /// active, sets it on the start info to the validated absolute directory. Callers that launch a
    /// child process pinned to one data directory must use this so inherited parent environment
    /// cannot silently redirect the child.
    /// </summary>
    public static void ApplyDataDirectoryTo(ProcessStartInfo startInfo)
    {
        // Throws like DirectoryPath when the parent's override is set but unusable, so the child
        // is not started with a bad value.
        string? overridden = ResolveDataDirectoryOverride();
        if (overridden is null)
        {
            // With no override, a copy inherited into the start info is removed, so the child uses
            // its own default directory.
            startInfo.Environment.Remove(DataDirectoryEnvironmentVariable);
        }
        else
        {
            startInfo.Environment[DataDirectoryEnvironmentVariable] = overridden;
        }
    }

    private static string CanonicalDocumentsDirectoryPath
    {
        get
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(documents, "SeldeVel");
        }
    }

    public static string AppSettingsFilePath => Path.Combine(DirectoryPath, "app-settings.json");
    public static string ApiDirectoryPath => Path.Combine(DirectoryPath, "api");
    public static string ApiDatabaseFilePath => Path.Combine(ApiDirectoryPath, "seldevel.db");
    public static string PendingSessionsDirectory => Path.Combine(DirectoryPath, "pending-sessions");
    public static string PendingSessionsFailedDirectory => Path.Combine(PendingSessionsDirectory, "failed");

    /// <summary>Token de sesión compartido con el agente SimHub (DPAPI).</summary>
    public static string SessionTokenFilePath => Path.Combine(DirectoryPath, "session.txt");

    /// <summary>Bitácora diagnóstica local de captura (agente Windows SimHub).</summary>
    public static string AgentLogFilePath => Path.Combine(DirectoryPath, "agent.log");

    /// <summary>
    /// Moves the old folder to Documents only when Documents has no SeldeVel folder and the old one
    /// exists; otherwise it just ensures the Documents folder exists. Example: both folders present
    /// means the old one is left alone and Documents is used.
    /// </summary>
    private static void EnsureMigratedFromLegacyLocalAppData()
    {
        if (_legacyMigrated)
        {
            return;
        }

        lock (MigrationGate)
        {
            // Second check under the lock, because another thread may have finished the migration
            // while this one waited.
            if (_legacyMigrated)
            {
                return;
            }

            try
            {
                string canonicalPath = CanonicalDocumentsDirectoryPath;
                string legacyPath = LegacyLocalAppDataDirectoryPath;

                if (!Directory.Exists(canonicalPath) && Directory.Exists(legacyPath))
                {
                    // Renombre en el mismo volumen — rápido y sin duplicar CSV grandes.
                    string? parent = Path.GetDirectoryName(canonicalPath);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // Directory.Move fails if the destination exists; the condition above rules
                    // that out.
                    Directory.Move(legacyPath, canonicalPath);
                }
                else
                {
                    Directory.CreateDirectory(canonicalPath);
                }
            }
            catch
            {
                // Si el traslado falla y los datos antiguos siguen ahí, seguir usándolos; si no, Documents.
                if (!Directory.Exists(CanonicalDocumentsDirectoryPath) && Directory.Exists(LegacyLocalAppDataDirectoryPath))
                {
                    // The move failed and the data still lives in the old folder, so keep using it
                    // rather than starting empty in Documents.
                    _legacyFallbackPath = LegacyLocalAppDataDirectoryPath;
                }
                else try
                {
                    // A failure here is swallowed, and DirectoryPath still returns the Documents
                    // path.
                    Directory.CreateDirectory(CanonicalDocumentsDirectoryPath);
                }
                catch
                {
                    // Rutas legacy en solo lectura / redirigidas: sin acceso al home resuelto.
                }
            }

            // Set even after a failed attempt, so the move is not retried within this process.
            _legacyMigrated = true;
        }
    }

    /// <summary>Metadata legacy de factory: URL vacía, inválida o localhost:8787.</summary>
    public static bool IsLegacyFactoryBackendUrl(string? raw)
    {
        // Blank counts as legacy, so an old file with no URL is moved to the default.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // The comparison uses the normalized origin. A loopback host on port 8787 with any path,
        // in any letter case, reduces to scheme, host and port and matches.
        if (!TryNormalizeBackendUrl(raw, out string origin))
        {
            return true;
        }

        foreach (string legacyFactory in LegacyFactoryBackendUrls)
        {
            if (string.Equals(origin, legacyFactory.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static readonly string[] LegacyFactoryBackendUrls =
    [
        "http://127.0.0.1:8787",
        "http://localhost:8787"
    ];

    /// <summary>
    /// Returns the normalized origin, or DefaultBackendUrl for null, blank, relative or non-HTTP(S)
    /// input. Unlike ReadBackendUrl, it keeps loopback addresses.
    /// </summary>
    public static string ResolveBackendUrl(string? raw)
    {
        if (TryNormalizeBackendUrl(raw, out string origin))
        {
            return origin;
        }

        return DefaultBackendUrl;
    }

    /// <summary>Lee lmuReadRepairAndRefuel desde app-settings.json.</summary>
    public static bool ReadLmuRepairAndRefuel()
    {
        try
        {
            // With no settings file, the option defaults to enabled.
            if (!File.Exists(AppSettingsFilePath))
            {
                return true;
            }

            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(AppSettingsFilePath));
            // The camelCase key wins if it holds a JSON boolean. Otherwise the PascalCase key is
            // tried, and if neither holds a boolean the result is true.
            if (TryReadBool(doc.RootElement, "lmuReadRepairAndRefuel", out bool value) ||
                TryReadBool(doc.RootElement, "LmuReadRepairAndRefuel", out value))
            {
                return value;
            }
        }
        catch (JsonException)
        {
            return true;
        }
        catch (IOException)
        {
            return true;
        }

        return true;
    }

    /// <summary>Lee AcCaptureMode: auto | extended | reduced.</summary>
    public static string ReadAcCaptureMode()
    {
        try
        {
            if (!File.Exists(AppSettingsFilePath))
            {
                return "auto";
            }

            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(AppSettingsFilePath));
            // PascalCase is tried first. A value that is not one of the three modes after trimming
            // and lower-casing falls through to the camelCase key, then to "auto". Example: "
            // Extended " gives "extended".
            foreach (string name in new[] { "AcCaptureMode", "acCaptureMode" })
            {
                if (doc.RootElement.TryGetProperty(name, out JsonElement el) &&
                    el.ValueKind == JsonValueKind.String)
                {
                    string? normalized = el.GetString()?.Trim().ToLowerInvariant();
                    if (normalized is "auto" or "extended" or "reduced")
                    {
                        return normalized;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // usar defecto
        }
        catch (IOException)
        {
            // usar defecto
        }

        return "auto";
    }

    private static bool TryReadBool(JsonElement root, string name, out bool value)
    {
        // A false return means the property is absent or not a JSON boolean. Strings such as
        // "false" are not accepted.
        value = true;
        if (!root.TryGetProperty(name, out JsonElement el))
        {
            return false;
        }

        if (el.ValueKind == JsonValueKind.True)
        {
            value = true;
            return true;
        }

        if (el.ValueKind == JsonValueKind.False)
        {
            value = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns DefaultBackendUrl when the file is missing or any step throws, including a schema
    /// number that does not fit in an int.
    /// </summary>
    public static string ReadBackendUrl()
    {
        try
        {
            if (!File.Exists(AppSettingsFilePath))
            {
                return DefaultBackendUrl;
            }

            string json = File.ReadAllText(AppSettingsFilePath);
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            int schemaVersion = 0;
            if (root.TryGetProperty("SettingsSchemaVersion", out JsonElement schemaEl) &&
                schemaEl.ValueKind == JsonValueKind.Number)
            {
                schemaVersion = schemaEl.GetInt32();
            }

            string? rawUrl = null;
            if (root.TryGetProperty("BackendUrl", out JsonElement urlEl) &&
                urlEl.ValueKind == JsonValueKind.String)
            {
                rawUrl = urlEl.GetString();
            }

            // v3: factory localhost es metadata legacy; se migra al backend por defecto.
            if (schemaVersion < CurrentSettingsSchemaVersion && IsLegacyFactoryBackendUrl(rawUrl))
            {
                // Files below schema 3 that hold an empty, invalid or loopback-8787 URL are
                // rewritten on disk, and the default is returned. At schema 3 or later, a valid
                // loopback URL is returned as written.
                MigrateFactoryBackendUrlInPlace(json);
                return DefaultBackendUrl;
            }

            return ResolveBackendUrl(rawUrl);
        }
        catch
        {
            // fallback seguro
        }

        return DefaultBackendUrl;
    }

    /// <summary>
    /// Re-reads the file inside SharedFileAccess.WithExclusive and checks the URL again, so a value
    /// changed since ReadBackendUrl parsed it is not overwritten. Only BackendUrl and
    /// SettingsSchemaVersion are replaced. Every failure is swallowed, and the caller still returns
    /// the default.
    /// </summary>
    private static void MigrateFactoryBackendUrlInPlace(string originalJson)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            string path = AppSettingsFilePath;

            SharedFileAccess.WithExclusive(path, () =>
            {
                // If the file disappeared between the two reads, the text ReadBackendUrl already
                // parsed is used.
                string? onDisk = File.Exists(path) ? File.ReadAllText(path) : originalJson;
                JsonObject? node = JsonNode.Parse(onDisk ?? originalJson)?.AsObject();
                if (node is null)
                {
                    return;
                }

                JsonValue? urlNode = node["BackendUrl"] as JsonValue;
                string? current = urlNode is not null && urlNode.TryGetValue(out string? value) ? value : null;
                if (!IsLegacyFactoryBackendUrl(current))
                {
                    return;
                }

                node["BackendUrl"] = DefaultBackendUrl;
                // Raising the version keeps later reads from migrating this file again, even if a
                // loopback URL is stored later.
                node["SettingsSchemaVersion"] = CurrentSettingsSchemaVersion;
                SharedFileAccess.WriteAtomically(
                    path,
                    node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }, 5000);
        }
        catch
        {
            // migración best-effort
        }
    }

    /// <summary>
    /// Maps the resolved backend origin to its web front end by substring match: the test API host
    /// first, then the production API host, otherwise a local address on port 8788. The default
    /// backend maps to the production site.
    /// </summary>
    public static string ResolveWebPublicUrl(string? backendUrl = null)
    {
        string api = ResolveBackendUrl(backendUrl);
        if (api.Contains("api-test.seldevel.example", StringComparison.OrdinalIgnoreCase))
        {
            return "https://test.seldevel.example";
        }

        if (api.Contains("api.seldevel.example", StringComparison.OrdinalIgnoreCase))
        {
            return "https://seldevel.example";
        }

        return "http://localhost:8788";
    }

    /// <summary>
    /// Example: with no argument, the production site is used, any trailing slash is trimmed and
    /// "/auth/desktop" is appended.
    /// </summary>
    public static string DesktopAuthCallbackUrl(string? backendUrl = null) =>
        ResolveWebPublicUrl(backendUrl).TrimEnd('/') + "/auth/desktop";

    /// <summary>
    /// On failure, origin is still set to DefaultBackendUrl. Only absolute http or https URIs pass.
    /// Path, query and fragment are dropped, and a scheme's default port is omitted.
    /// </summary>
    public static bool TryNormalizeBackendUrl(string? raw, out string origin)
    {
        origin = DefaultBackendUrl;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        origin = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return true;
    }
}
