/*
 * Keeps the user's quick-launch shortcuts in a list and in tools.json in a "launcher" folder under
 * the local app settings directory. The constructor creates the folder and loads the file once;
 * each Add, Update or Remove changes the list and then rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services.Launcher;

// One executable on the quick-launch bar.
public sealed class GlobalToolShortcut
{
    /// <summary>
    /// A new shortcut gets a 32-digit hexadecimal id without dashes; Update and Remove match on it
    /// case-insensitively.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

// The user's quick-launch shortcuts. One JSON file, written on every change:
// the list is short and changes rarely, so there is nothing to optimise.
public sealed class GlobalToolStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _filePath;
    private List<GlobalToolShortcut> _tools = new();

    public GlobalToolStore()
    {
        var directory = Path.Combine(LocalAppSettings.DirectoryPath, "launcher");
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "tools.json");
        Load();
    }

    /// <summary>
    /// This is the live list, so later changes show through it.
    /// </summary>
    public IReadOnlyList<GlobalToolShortcut> All => _tools;

    public void Add(GlobalToolShortcut tool)
    {
        _tools.Add(tool);
        Persist();
    }

    public void Update(GlobalToolShortcut tool)
    {
        var index = _tools.FindIndex(t => string.Equals(t.Id, tool.Id, StringComparison.OrdinalIgnoreCase));
        // An unknown id changes nothing and writes nothing.
        if (index < 0) return;
        _tools[index] = tool;
        Persist();
    }

    public void Remove(string id)
    {
        // Every entry with the id is removed, and the file is rewritten even when none matched.
        _tools.RemoveAll(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        Persist();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            var json = File.ReadAllText(_filePath);
            // A missing file keeps the empty list, and a JSON null becomes an empty list.
            _tools = JsonSerializer.Deserialize<List<GlobalToolShortcut>>(json, JsonOptions) ?? new List<GlobalToolShortcut>();
        }
        catch
        {
            // Unreadable or malformed content also leaves an empty list, and the next change
            // overwrites the file.
            _tools = new List<GlobalToolShortcut>();
        }
    }

    private void Persist()
    {
        var json = JsonSerializer.Serialize(_tools, JsonOptions);
        // Write errors are not caught here, so they reach the caller after the list has already
        // changed.
        File.WriteAllText(_filePath, json);
    }
}
