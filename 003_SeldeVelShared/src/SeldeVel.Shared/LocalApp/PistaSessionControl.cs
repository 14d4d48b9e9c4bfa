using System.Text.Json;

namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// The file channel between the Agent and the Client for PISTA manual sessions: the Agent publishes the
/// context it captures (<c>pista-control/context.json</c>) and reads the session the driver selected for it
/// (<c>pista-control/selection.json</c>).
/// </summary>
public sealed class PistaSessionControl
{
    /// <summary>A context not refreshed for this long is no longer live (the Agent publishes every second).</summary>
    public static readonly TimeSpan ContextLifetime = TimeSpan.FromSeconds(5);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _directory;

    public PistaSessionControl(string? directory = null)
    {
        _directory = directory ?? Path.Combine(LocalAppSettings.DirectoryPath, "pista-control");
    }

    private string ContextPath => Path.Combine(_directory, "context.json");
    private string SelectionPath => Path.Combine(_directory, "selection.json");

    public void PublishContext(PistaControlContext context)
    {
        Directory.CreateDirectory(_directory);
        var temporary = ContextPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(context, Json));
            File.Move(temporary, ContextPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>The live context, or null when none is published, it was cleared, or it went stale.</summary>
    public PistaControlContext? ReadContext(DateTime nowUtc)
    {
        try
        {
            var context = Read<PistaControlContext>(ContextPath);
            return context is null || context.ContextId == Guid.Empty || nowUtc - context.UpdatedUtc > ContextLifetime
                ? null : context;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The driver's selection for this context, or null when there is none for it.</summary>
    public PistaManualSelection? ReadSelection(Guid contextId)
    {
        var selection = Read<PistaManualSelection>(SelectionPath);
        return selection is not null && contextId != Guid.Empty && selection.ContextId == contextId ? selection : null;
    }

    private static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }
}
