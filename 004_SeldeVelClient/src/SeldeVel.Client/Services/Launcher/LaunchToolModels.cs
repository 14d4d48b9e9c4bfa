/*
 * Stores the per-title launch setup: each catalog id maps to a list of tools and the id of the one
 * used as Play, plus a detected install folder. TitleLaunchStore loads the whole map from
 * titles.json when it is built, and every change goes through Get, edits that config, and rewrites
 * the whole file. Get gives back the stored instance when there is one, so edits change it in
 * place. For an unknown id it gives a fresh config that is only kept once SaveTitle or
 * SetDetectedPath puts it in the map.
 */
using System.IO;
using System.Text.Json.Serialization;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services.Launcher;

public sealed class LaunchTool
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;

    [JsonIgnore]
    public bool IsPlay { get; set; }

    [JsonIgnore]
    public string PathDisplay => WindowsPathFormat.ForDisplay(Path);
}

public sealed class TitleLaunchConfig
{
    public List<LaunchTool> Tools { get; set; } = new();
    public string? PlayToolId { get; set; }
    public string? DetectedInstallPath { get; set; }

    [JsonIgnore]
    public LaunchTool? PlayTool =>
        Tools.FirstOrDefault(t => string.Equals(t.Id, PlayToolId, StringComparison.OrdinalIgnoreCase))
        ?? Tools.FirstOrDefault();

    [JsonIgnore]
    public bool IsConfigured => PlayTool != null && !string.IsNullOrWhiteSpace(PlayTool.Path);
}

public sealed class TitleLaunchStore
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _filePath;
    private Dictionary<string, TitleLaunchConfig> _titles = new(StringComparer.OrdinalIgnoreCase);

    public TitleLaunchStore()
        : this(System.IO.Path.Combine(LocalAppSettings.DirectoryPath, "launcher"))
    {
    }

    public TitleLaunchStore(string dir)
    {
        // A relative root would depend on the current directory, so it is rejected before anything
        // is created.
        if (!System.IO.Path.IsPathFullyQualified(dir))
            throw new ArgumentException("An absolute launcher settings root is required.", nameof(dir));
        Directory.CreateDirectory(dir);
        _filePath = System.IO.Path.Combine(dir, "titles.json");
        // Loads after _filePath is set, so every public method sees the saved state.
        Load();
    }

    public TitleLaunchConfig Get(string catalogId) =>
        _titles.TryGetValue(catalogId, out var c) ? c : new TitleLaunchConfig();

    /// <summary>True when the title is ready to launch: a Play tool is configured and exists on disk.</summary>
    public bool HasPlayTool(string catalogId)
    {
        var cfg = Get(catalogId);
        // The null-forgiving operator is sound because IsConfigured already proved PlayTool
        // non-null.
        return cfg.IsConfigured && File.Exists(cfg.PlayTool!.Path);
    }

    public void SaveTitle(string catalogId, TitleLaunchConfig config)
    {
        // Repairs the Play pointer before storing. The check is case-sensitive, so a null id or
        // one matching no tool exactly becomes the first tool's id, or null when there are no
        // tools.
        if (config.PlayToolId == null || config.Tools.All(t => t.Id != config.PlayToolId))
            config.PlayToolId = config.Tools.FirstOrDefault()?.Id;
        _titles[catalogId] = config;
        Persist();
    }

    public void SetDetectedPath(string catalogId, string? path)
    {
        var cfg = Get(catalogId);
        // Blank input is kept as given (null or whitespace) rather than normalized, which clears
        // the detected path.
        cfg.DetectedInstallPath = string.IsNullOrWhiteSpace(path) ? path : WindowsPathFormat.Normalize(path!);
        _titles[catalogId] = cfg;
        Persist();
    }

    public void AddTool(string catalogId, LaunchTool tool, bool markAsPlay)
    {
        var cfg = Get(catalogId);
        cfg.Tools.Add(tool);
        // The new tool also becomes Play when no Play id is set, so the first tool added to a
        // title is always Play.
        if (markAsPlay || string.IsNullOrWhiteSpace(cfg.PlayToolId))
            cfg.PlayToolId = tool.Id;
        SaveTitle(catalogId, cfg);
    }

    public void RemoveTool(string catalogId, string toolId)
    {
        var cfg = Get(catalogId);
        cfg.Tools.RemoveAll(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
        // Removing the Play tool moves Play to the first remaining tool, or to null if none are
        // left.
        if (string.Equals(cfg.PlayToolId, toolId, StringComparison.OrdinalIgnoreCase))
            cfg.PlayToolId = cfg.Tools.FirstOrDefault()?.Id;
        SaveTitle(catalogId, cfg);
    }

    public void SetPlayTool(string catalogId, string toolId)
    {
        var cfg = Get(catalogId);
        // An id naming no tool is ignored and nothing is written.
        if (cfg.Tools.Any(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase)))
        {
            cfg.PlayToolId = toolId;
            SaveTitle(catalogId, cfg);
        }
    }

    public void UpdateTool(string catalogId, LaunchTool tool)
    {
        var cfg = Get(catalogId);
        var idx = cfg.Tools.FindIndex(t => string.Equals(t.Id, tool.Id, StringComparison.OrdinalIgnoreCase));
        // Only replaces a tool that already exists; unknown ids are dropped without saving.
        if (idx < 0) return;
        cfg.Tools[idx] = tool;
        SaveTitle(catalogId, cfg);
    }

    private void Load()
    {
        try
        {
            // With no file yet, the empty case-insensitive map from the field initializer stays.
            if (!File.Exists(_filePath)) return;
            var json = File.ReadAllText(_filePath);
            // A JSON literal null yields null, hence the fallback; any read or parse error resets
            // to an empty map too.
            _titles = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, TitleLaunchConfig>>(json, JsonOptions)
                      ?? new Dictionary<string, TitleLaunchConfig>(StringComparer.OrdinalIgnoreCase);
        }
        catch { _titles = new Dictionary<string, TitleLaunchConfig>(StringComparer.OrdinalIgnoreCase); }
    }

    private void Persist()
    {
        var json = System.Text.Json.JsonSerializer.Serialize(_titles, JsonOptions);
        File.WriteAllText(_filePath, json);
    }
}
