using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Native AMS2 setup files: binary files in one folder, named by the game, that carry neither car
/// nor track in a readable form. The product keeps them as bytes only (see
/// <see cref="Ams2LiveSetupCapture.IsBlobOnly"/>) and writes them back unchanged.
/// </summary>
public static class Ams2SetupIO
{
    public static readonly string[] NativeExtensions = { ".vts", ".svm" };

    public static string GetDefaultRoot()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Automobilista 2",
            "setups");

    public static bool IsNativeExtension(string? path)
        => !string.IsNullOrWhiteSpace(path)
           && NativeExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>A leaf file name with a native extension, safe to join to the setup folder.</summary>
    public static bool IsSafeNativeName(string? name)
        => !string.IsNullOrWhiteSpace(name)
           && AssettoCorsaSetupIO.IsSafeFileName(name)
           && IsNativeExtension(name);

    public static string ResolveNativePath(string rootPath, string nativeName)
        => Path.Combine(rootPath, Path.GetFileName(nativeName));

    /// <summary>The native files in the setup folder, by name.</summary>
    public static IReadOnlyList<NativeSetupFileInfo> ListDiskFiles(string? rootPath)
    {
        var result = new List<NativeSetupFileInfo>();
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) return result;

        string[] files;
        try { files = Directory.GetFiles(rootPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return result; }

        foreach (var file in files.Where(IsNativeExtension))
        {
            var info = new FileInfo(file);
            result.Add(new NativeSetupFileInfo
            {
                NativeName = info.Name,
                FullPath = file,
                LastWriteUtc = info.LastWriteTimeUtc,
                LengthBytes = info.Length
            });
        }

        return result.OrderBy(f => f.NativeName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Reads a native file as a bytes-only snapshot named after the file.</summary>
    public static SetupSnapshot? ReadSetupFile(string filePath)
    {
        try
        {
            if (!IsNativeExtension(filePath) || !File.Exists(filePath)) return null;
            var bytes = File.ReadAllBytes(filePath);
            if (bytes.Length == 0) return null;
            return new SetupSnapshot
            {
                SetupName = Path.GetFileName(filePath),
                RecordedAt = File.GetLastWriteTimeUtc(filePath),
                RawBytes = bytes
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Writes the snapshot's native bytes to <paramref name="nativeName"/> in the setup folder.</summary>
    public static void WriteSetupFile(string rootPath, string nativeName, SetupSnapshot payload)
    {
        if (!IsSafeNativeName(nativeName))
            throw new ArgumentException("El nombre del archivo nativo no es válido.", nameof(nativeName));
        if (payload.RawBytes is not { Length: > 0 } bytes)
            throw new InvalidOperationException("No hay archivo nativo para escribir.");

        Directory.CreateDirectory(rootPath);
        var target = ResolveNativePath(rootPath, nativeName);
        var tempPath = target + ".tmp";
        File.WriteAllBytes(tempPath, bytes);
        File.Copy(tempPath, target, overwrite: true);
        File.Delete(tempPath);
    }
}
