/*
 * Exposes LMU setup listing, reading and writing through ISetupConnector by passing each call to
 * LmuSetupIO; carId is not used when reading or writing.
 */
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Conector para LMU/rFactor2: archivos INI (.svm) en
/// &lt;carpeta de setups&gt;\&lt;pista&gt;\&lt;nombre&gt;.svm.
/// </summary>
public sealed class LmuSetupConnector : ISetupConnector
{
  public string SimulatorId => "lmu";

  public string DisplayName => "Le Mans Ultimate";

  public SetupConnectorStatus Status => SetupConnectorStatus.Available;

  public IReadOnlyList<string> NativeExtensions { get; } = LmuSetupIO.NativeExtensions;

  public string GetDefaultRootHint() => string.Empty;

  public IReadOnlyList<NativeSetupFileInfo> ListSetups(string rootPath, string carId, string trackId)
    => LmuSetupIO.ListSetups(rootPath, carId, trackId);

  /// <summary>
  /// The raw text read from disk is discarded; only the parsed snapshot is returned.
  /// </summary>
  public SetupSnapshot? ReadSetup(string rootPath, string carId, string trackId, string nativeName)
    => LmuSetupIO.ReadSetup(rootPath, carId, trackId, nativeName, out _);

  public void WriteSetup(
    string rootPath,
    string carId,
    string trackId,
    string libraryName,
    SetupSnapshot payload,
    string? rawText = null)
  {
    // An explicit rawText wins over the payload's; when both are empty the call returns quietly,
    // so LmuSetupIO's write checks only run when there is text.
    var text = !string.IsNullOrEmpty(rawText)
      ? rawText
      : payload.RawText;
    if (string.IsNullOrEmpty(text))
    {
      return;
    }

    LmuSetupIO.WriteSetup(rootPath, trackId, libraryName, text);
  }
}
