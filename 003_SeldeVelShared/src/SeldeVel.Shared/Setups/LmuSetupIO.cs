using System.Globalization;
using System.Text;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Parser y volcado de archivos de setup de Le Mans Ultimate (INI rFactor2, .svm).
///
/// Estructura:
///
///   // comentarios con //
///   [SECTION]
///   clave=valor
///
/// Antes de la primera sección va VehicleClassSetting, que nombra la clase del coche.
/// Un archivo sin sección GENERAL no se considera setup. Los valores enteros pueden
/// llevar un comentario en la línea, por ejemplo: FRONTLEFT_SPRINGRATE=90 // 525 kg/cm;
/// se guarda solo el número.
/// </summary>
public static class LmuSetupIO
{
  /// <summary>
  /// Element 0 is the extension used both to build file names and to check them.
  /// </summary>
  public static readonly string[] NativeExtensions = { ".svm" };

  /// <summary>Archivo que LMU mantiene en memoria con los cambios en curso. No es un setup.</summary>
  public const string TempModFileName = "TempModFile.svm";

  public static bool IsTempModFile(string? path)
  {
    // Compares only the file name, ignoring case, so the folder does not matter.
    return !string.IsNullOrWhiteSpace(path)
      && Path.GetFileName(path).Equals(TempModFileName, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Both filters must match. A blank filter means no filtering on that field.
  /// </summary>
  public static IReadOnlyList<NativeSetupFileInfo> ListSetups(string? rootPath, string? carId, string? trackId)
  {
    IEnumerable<NativeSetupFileInfo> files = ListDiskFiles(rootPath);
    if (!string.IsNullOrWhiteSpace(trackId))
    {
      files = files.Where(f => f.TrackId.Equals(trackId, StringComparison.OrdinalIgnoreCase));
    }

    if (!string.IsNullOrWhiteSpace(carId))
    {
      files = files.Where(f => f.CarId.Equals(carId, StringComparison.OrdinalIgnoreCase));
    }

    return files.ToList();
  }

  /// <summary>
  /// Todos los setups .svm de las carpetas de pista, ordenados por pista y nombre.
  /// </summary>
  public static IReadOnlyList<NativeSetupFileInfo> ListDiskFiles(string? rootPath)
  {
    var result = new List<NativeSetupFileInfo>();
    if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
    {
      return result;
    }

    string[] trackDirs;
    try
    {
      trackDirs = Directory.GetDirectories(rootPath);
    }
    catch
    {
      return result;
    }

    foreach (var dir in trackDirs)
    {
      string[] files;
      try
      {
        files = Directory.GetFiles(dir, "*.svm");
      }
      catch
      {
        continue;
      }

      var trackId = Path.GetFileName(dir);
      foreach (var file in files)
      {
        if (IsTempModFile(file))
        {
          continue;
        }

        var info = Describe(file, trackId);
        if (info is not null)
        {
          result.Add(info);
        }
      }
    }

    return result.OrderBy(f => f.TrackId, StringComparer.OrdinalIgnoreCase)
      .ThenBy(f => f.NativeName, StringComparer.OrdinalIgnoreCase)
      .ToList();
  }

  /// <summary>
  /// Identifica un .svm del disco: la pista es la carpeta que lo contiene, el nombre es el
  /// del archivo y el coche es la clase que nombra VehicleClassSetting.
  /// </summary>
  public static bool TryIdentify(string? filePath, out string carId, out string trackId, out string nativeName)
  {
    carId = string.Empty;
    trackId = string.Empty;
    nativeName = string.Empty;

    if (string.IsNullOrWhiteSpace(filePath) || IsTempModFile(filePath) || !File.Exists(filePath))
    {
      return false;
    }

    if (!filePath.EndsWith(NativeExtensions[0], StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    var directory = Path.GetDirectoryName(filePath);
    if (string.IsNullOrWhiteSpace(directory))
    {
      return false;
    }

    // El parser ya exige el GENERAL: lo que pasa de este punto no son carpetas al azar.
    var snapshot = ReadSetupFile(filePath, out _);
    if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.SetupName))
    {
      return false;
    }

    carId = ReadVehicleClass(File.ReadAllText(filePath)) ?? string.Empty;
    if (string.IsNullOrWhiteSpace(carId))
    {
      return false;
    }

    trackId = Path.GetFileName(directory);
    nativeName = Path.GetFileNameWithoutExtension(filePath);
    return !string.IsNullOrWhiteSpace(trackId) && !string.IsNullOrWhiteSpace(nativeName);
  }

  public static SetupSnapshot? ReadSetup(
    string? rootPath,
    string? carId,
    string? trackId,
    string nativeName,
    out string? rawText)
  {
    rawText = null;
    if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(trackId) || string.IsNullOrWhiteSpace(nativeName))
    {
      return null;
    }

    // The name may include the extension: "Base" and "Base.svm" both resolve to Base.svm in the
    // track folder.
    var name = Path.GetFileNameWithoutExtension(nativeName);
    var file = Path.Combine(rootPath, trackId, name + NativeExtensions[0]);
    return ReadSetupFile(file, out rawText);
  }

  /// <summary>
  /// Only IOException is caught. Whenever null is returned, rawText is null too.
  /// </summary>
  public static SetupSnapshot? ReadSetupFile(string filePath, out string? rawText)
  {
    rawText = null;
    try
    {
      if (string.IsNullOrWhiteSpace(filePath) || IsTempModFile(filePath) || !File.Exists(filePath))
      {
        return null;
      }

      rawText = File.ReadAllText(filePath);
      var snapshot = Parse(rawText, Path.GetFileNameWithoutExtension(filePath));
      if (snapshot is null)
      {
        // Clearing rawText means callers never hold the text of a file that is not a setup.
        rawText = null;
      }

      return snapshot;
    }
    catch (IOException)
    {
      rawText = null;
      return null;
    }
  }

  public static SetupSnapshot? Parse(string? content, string setupName)
  {
    if (string.IsNullOrWhiteSpace(content))
    {
      return null;
    }

    if (string.IsNullOrWhiteSpace(ReadVehicleClass(content)))
    {
      return null;
    }

    // RecordedAt is the parse time, not the file's write time.
    var snapshot = new SetupSnapshot
    {
      SetupName = setupName,
      RecordedAt = DateTime.UtcNow,
      Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase),
      RawBytes = null
    };

    string? section = null;
    var hasGeneral = false;
    foreach (var line in content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
    {
      var trimmed = line.Trim();
      if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal))
      {
        continue;
      }

      if (trimmed.StartsWith('[') && trimmed.EndsWith(']') && trimmed.Length > 2)
      {
        section = trimmed[1..^1].Trim();
        // The GENERAL check is case-sensitive, unlike the section dictionary, so "[general]" does
        // not count.
        if (section.Equals("GENERAL", StringComparison.Ordinal))
        {
          hasGeneral = true;
        }

        // A repeated section header merges into the existing section. Later keys overwrite earlier
        // ones.
        if (!snapshot.Sections.ContainsKey(section))
        {
          snapshot.Sections[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        continue;
      }

      if (section is null)
      {
        continue;
      }

      var eq = trimmed.IndexOf('=');
      if (eq <= 0)
      {
        continue;
      }

      var key = trimmed[..eq].Trim();
      var rest = trimmed[(eq + 1)..].Trim();
      if (key.Length == 0)
      {
        continue;
      }

      // Integers are normalised and their comment dropped: "+05 // x" is stored as "5". Values
      // outside the int range, or non-numeric values, are kept verbatim, including any "//" part.
      if (TryInteger(rest, out var integer, out _))
      {
        snapshot.Sections[section][key] = integer;
      }
      else
      {
        snapshot.Sections[section][key] = rest;
      }
    }

    // Sin sección GENERAL no es un setup.
    return hasGeneral ? snapshot : null;
  }

  /// <summary>
  /// Clase del vehículo: el valor de VehicleClassSetting, antes de la primera sección.
  /// </summary>
  public static string? ReadVehicleClass(string? content)
  {
    if (string.IsNullOrWhiteSpace(content))
    {
      return null;
    }

    foreach (var line in content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
    {
      var trimmed = line.Trim();
      // Stops at the first bracketed line, even "[]", so the class must come before any section.
      if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
      {
        break;
      }

      // Case-sensitive, and no space is allowed before '='. "VehicleClassSetting = x" is not
      // recognised.
      const string prefix = "VehicleClassSetting=";
      if (!trimmed.StartsWith(prefix, StringComparison.Ordinal))
      {
        continue;
      }

      // Only one pair of surrounding quotes is removed.
      var value = Unquote(trimmed[prefix.Length..].Trim());
      return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    return null;
  }

  public static void WriteSetup(string? rootPath, string? trackId, string libraryName, string? rawText)
  {
    if (string.IsNullOrWhiteSpace(libraryName))
    {
      throw new ArgumentException("El nombre del setup es obligatorio.", nameof(libraryName));
    }

    // TempModFile is reserved, because that file is ignored when listing and reading.
    if (!AssettoCorsaSetupIO.IsSafeFileName(libraryName)
      || libraryName.Equals("TempModFile", StringComparison.OrdinalIgnoreCase))
    {
      throw new ArgumentException("El nombre contiene caracteres no válidos para archivo.", nameof(libraryName));
    }

    if (string.IsNullOrEmpty(rawText))
    {
      throw new InvalidOperationException("No hay texto de archivo para escribir.");
    }

    if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
    {
      throw new DirectoryNotFoundException("No existe la carpeta de setups.");
    }

    // The track must be a single folder name. Invalid file-name characters, including separators,
    // are rejected.
    if (string.IsNullOrWhiteSpace(trackId) || trackId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
    {
      throw new ArgumentException("La carpeta de pista no es válida.", nameof(trackId));
    }

    var dir = Path.Combine(rootPath, trackId);
    Directory.CreateDirectory(dir);
    var target = Path.Combine(dir, libraryName + NativeExtensions[0]);
    // Writing to a .tmp file first and then replacing or moving it means the target is never left
    // half-written. Any leftover .tmp file is overwritten. The text is written as UTF-8 without a
    // BOM.
    var tmp = target + ".tmp";

    File.WriteAllText(tmp, rawText, new UTF8Encoding(false));
    try
    {
      if (File.Exists(target))
      {
        File.Replace(tmp, target, null);
      }
      else
      {
        File.Move(tmp, target);
      }
    }
    catch
    {
      // The temp file is removed and the original exception rethrown.
      if (File.Exists(tmp))
      {
        File.Delete(tmp);
      }

      throw;
    }
  }

  /// <summary>
  /// Parte el valor de "523425 // Toe_Front_Left": el entero con el que trabaja el juego
  /// y el comentario con el que LMU lo muestra. Sin cifras —controles informativos, como
  /// "G-Force y Roll ADJ"— se queda como texto entero.
  /// </summary>
  internal static bool TryInteger(string rest, out string integer, out string? comment)
  {
    integer = string.Empty;
    comment = null;

    var slash = rest.IndexOf("//", StringComparison.Ordinal);
    var head = (slash >= 0 ? rest[..slash] : rest).Trim();
    if (slash >= 0)
    {
      var note = rest[(slash + 2)..].Trim();
      comment = note.Length == 0 ? null : note;
    }

    // Leading signs, leading zeros and surrounding spaces are accepted: "007" becomes "7".
    if (!int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
    {
      return false;
    }

    integer = value.ToString(CultureInfo.InvariantCulture);
    return true;
  }

  private static NativeSetupFileInfo? Describe(string file, string trackId)
  {
    // Only IOException is caught. The display names are the raw class and folder names.
    try
    {
      var content = File.ReadAllText(file);
      var carId = ReadVehicleClass(content);
      if (string.IsNullOrWhiteSpace(carId))
      {
        return null;
      }

      // La pertenencia se decide en un único sitio. Un .svm sin GENERAL no es setup para LMU.
      if (Parse(content, Path.GetFileNameWithoutExtension(file)) is null)
      {
        return null;
      }

      return new NativeSetupFileInfo
      {
        NativeName = Path.GetFileNameWithoutExtension(file),
        FullPath = file,
        CarId = carId,
        TrackId = trackId,
        CarDisplayName = carId,
        TrackDisplayName = trackId,
        LastWriteUtc = File.GetLastWriteTimeUtc(file),
        LengthBytes = new FileInfo(file).Length
      };
    }
    catch (IOException)
    {
      return null;
    }
  }

  private static string Unquote(string value)
  {
    if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
    {
      return value[1..^1];
    }

    return value;
  }
}
