/*
 * Manages a library of racing-simulator setups and their version history. It ties a persistence
 * store to per-simulator file readers and writers, and to two diff paths. Every operation picks
 * its branch from the simulator id: "ams2", "lmu" and "pista_motorsport" each get their own code,
 * and any other id takes the Assetto Corsa path. Most public operations follow the same order:
 * check that the connector is available, validate and de-duplicate the name, read a snapshot,
 * resolve the owner, write to the store, then fill in display names. Failures come back as a
 * SetupLibraryResult built by Ok/Fail, and write exceptions are caught and turned into results.
 * The LMU track-title cache fields are shared state used by listing, identifying and live-capture
 * import.
 */
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Identity;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

/// <summary>
/// Application service for the setup library. Orchestrates SQLite
/// persistence + connector I/O + diff into high-level operations.
/// </summary>
public sealed class SetupLibraryService
{
    /// <summary>
    /// Every query and mutation goes through this store. The rest of the class never persists
    /// anything itself.
    /// </summary>
    private readonly SetupLibraryStore _store;
    private readonly SetupPathSettingsStore _paths;
    private readonly SetupConnectorRegistry _registry;
    /// <summary>
    /// Only Compare uses this, to turn snapshots into structured documents for a field-level diff.
    /// </summary>
    private readonly SetupGarageAdapterRegistry _garage;

    // LMU track titles for the library, read once per log write. A setup is
    // library-scoped, never tied to a live session, so the titles are cached by
    // the log's timestamp instead of being rebuilt on every refresh.
    private Dictionary<string, string>? _lmuTrackTitles;
    /// <summary>
    /// Last-write time of the LMU trace log when the cached titles were built. DateTime.MinValue
    /// means the log was absent, so an absent log on both checks still counts as unchanged.
    /// </summary>
    private DateTime _lmuTrackLogWrite = DateTime.MinValue;
    /// <summary>
    /// Log path the cache was built from. If the configured LMU root changes, the path no longer
    /// matches and the titles are rebuilt.
    /// </summary>
    private string _lmuTrackLogPath = string.Empty;
    /// <summary>
    /// Only LmuTrackTitles sets this, to true, after the archived trace_*.txt files have been read.
    /// It is never reset, so the archives are read at most once per instance.
    /// </summary>
    private bool _lmuArchivesRead;

    /// <summary>
    /// Each dependency is optional, and a null argument gets a default-constructed instance.
    /// </summary>
    public SetupLibraryService(
        SetupLibraryStore? store = null,
        SetupPathSettingsStore? paths = null,
        SetupConnectorRegistry? registry = null,
        SetupGarageAdapterRegistry? garage = null)
    {
        _store = store ?? new SetupLibraryStore();
        _paths = paths ?? new SetupPathSettingsStore();
        _registry = registry ?? new SetupConnectorRegistry();
        // The lambda looks up the Pista root each time it is invoked, so later changes to the path
        // settings are seen instead of a value captured here.
        PistaSetupRangeStore ranges = new(
            () => _paths.GetRoot("pista_motorsport"));
        // The default garage registry gets ranges.Get as its range source.
        _garage = garage ?? new SetupGarageAdapterRegistry(null, ranges.Get);
    }

    /// <summary>
    /// These expose the same instances the service uses, so callers share its configuration and
    /// store.
    /// </summary>
    public SetupPathSettingsStore Paths => _paths;
    public SetupLibraryStore Store => _store;
    public SetupConnectorRegistry Registry => _registry;
    public SetupGarageAdapterRegistry Garage => _garage;

    /// <summary>
    /// Setups that have been in the trash longer than 30 days are removed. The store applies the
    /// age rule.
    /// </summary>
    public void PurgeExpiredTrash()
        => _store.PurgeExpiredTrash(TimeSpan.FromDays(30));

    // ---------------- Queries ----------------

    public IReadOnlyList<SetupSummaryDto> ListActive(string? simulatorId = null, string? text = null, string? tag = null)
    {
        // The store receives null for text. The text filter runs here, after enrichment, because
        // the display names are computed by this service and are not stored.
        var all = _store.ListActive(simulatorId, null, tag);
        // Enrichment can write to the store: for LMU, AlignLmuCircuit may move a setup's track id,
        // so listing is not read-only.
        foreach (var setup in all) EnrichDisplayNames(setup);
        // With blank search text, the full enriched list is returned unfiltered.
        if (string.IsNullOrWhiteSpace(text)) return all;
        // A setup matches when any of its id, name, display, note or tag fields contains the text,
        // ignoring case. For example, "spa" matches a setup whose TrackId is a folder id but whose
        // TrackDisplayName contains "Spa".
        return all.Where(s =>
            Contains(s.Name, text) ||
            Contains(s.CarId, text) ||
            Contains(s.TrackId, text) ||
            Contains(s.CarDisplayName, text) ||
            Contains(s.TrackDisplayName, text) ||
            Contains(s.ActiveNote, text) ||
            Contains(s.ActiveVersionName, text) ||
            s.ActiveTags.Any(t => Contains(t, text))).ToList();
    }

    public IReadOnlyList<SetupSummaryDto> ListTrash()
    {
        // Trashed entries get the same display-name enrichment as active ones.
        var all = _store.ListTrash();
        foreach (var setup in all) EnrichDisplayNames(setup);
        return all;
    }

    public SetupSummaryDto? GetSetup(Guid id)
    {
        // A missing id returns null without enrichment.
        var setup = _store.GetSetup(id);
        if (setup != null) EnrichDisplayNames(setup);
        return setup;
    }

    /// <summary>
    /// Versions are returned as stored, with no display-name enrichment.
    /// </summary>
    public IReadOnlyList<SetupVersionDto> GetHistory(Guid setupId) => _store.GetHistory(setupId);
    public SetupVersionDto? GetVersion(Guid id) => _store.GetVersion(id);

    // ---------------- Identity ----------------

    /// <summary>
    /// Resolve the owner of a new setup: the signed-in SeldeVel account when
    /// one is linked, otherwise the local machine. A setup is owned by
    /// exactly one of the two at any point in time.
    /// </summary>
    public (string UploadedById, string UploadedByName) ResolveOwner(ApiClient? api)
    {
        // With a null client, no current user, or an empty Guid id, ownership falls back to the
        // local machine.
        var me = api?.CurrentUser;
        if (me != null && me.Id != Guid.Empty)
        {
            // NicknameResolver combines nickname, first and last name, linked-account usernames
            // and email into a display name. The localized "pilot" text is the last argument.
            var name = NicknameResolver.Resolve(
                me.Nickname, me.FirstName, me.LastName,
                me.LinkedAccounts.Select(a => (a.Provider, a.ExternalUsername)),
                me.Email,
                Loc.T("setups.pilot"));
            // The account Guid is stored in its default string form as the owner id.
            return (me.Id.ToString(), name);
        }
        // Every locally owned setup shares this fixed owner id.
        return ("local:this-machine", Loc.T("setups.thisMachine"));
    }

    // ---------------- Connector-level ops ----------------

    /// <summary>Inspect a native setup file (path chosen by the user).</summary>
    public SetupLibraryResult<NativeSetupFileInfo> IdentifyNativeFile(string simulatorId, string filePath)
    {
        // The status check runs before any file is touched. An unavailable connector produces
        // ConnectorUnavailable with the connector's own support message.
        var connector = _registry.Get(simulatorId);
        if (connector.Status != SetupConnectorStatus.Available)
            return Fail<NativeSetupFileInfo>(SetupLibraryError.ConnectorUnavailable, SetupSupportMessage.Unsupported(connector));

        // Pista files are identified by their folder layout, root/<car>/<name>.json. See
        // IdentifyPistaFile.
        if (IsPista(simulatorId)) return IdentifyPistaFile(filePath);

        if (IsAms2(simulatorId))
        {
            // For AMS2, only the extension and the file's existence are checked. Car and track
            // come back empty, and Import later requires the caller to supply both.
            if (!Ams2SetupIO.IsNativeExtension(filePath) || !File.Exists(filePath))
                return Fail<NativeSetupFileInfo>(SetupLibraryError.EmptySource, Loc.T("setups.pickVtsSvm"));
            return Ok(new NativeSetupFileInfo
            {
                NativeName = Path.GetFileName(filePath),
                FullPath = filePath,
                CarId = string.Empty,
                TrackId = string.Empty,
                CarDisplayName = string.Empty,
                TrackDisplayName = string.Empty
            });
        }

        if (IsLmu(simulatorId))
        {
            // LMU reads car, track and setup name from the file itself. The track display name
            // comes from the cached title map.
            if (!LmuSetupIO.TryIdentify(filePath, out var car, out var track, out var name))
                return Fail<NativeSetupFileInfo>(SetupLibraryError.EmptySource, Loc.T("setups.lmuRejected"));
            return Ok(new NativeSetupFileInfo
            {
                NativeName = name,
                FullPath = filePath,
                CarId = car,
                TrackId = track,
                CarDisplayName = car,
                TrackDisplayName = LmuTrackNames.Display(track, LmuTrackTitles())
            });
        }

        // Any other simulator is treated as Assetto Corsa. Car, track and native name are parsed
        // from the file path relative to the configured root, and a path outside that layout
        // fails.
        if (!AssettoCorsaContentNames.TryParseSetupFilePath(_paths.GetRoot(simulatorId), filePath, out var carId, out var trackId, out var nativeName))
            return Fail<NativeSetupFileInfo>(SetupLibraryError.EmptySource, Loc.T("setups.detectAcPath"));

        // Display names are looked up in the game install, separately from the setup root used to
        // parse the ids.
        var acInstall = TrackImageService.GetAssettoCorsaInstallPath();
        return Ok(new NativeSetupFileInfo
        {
            NativeName = nativeName,
            FullPath = filePath,
            CarId = carId,
            TrackId = trackId,
            CarDisplayName = AssettoCorsaContentNames.ResolveCarDisplayName(acInstall, carId),
            TrackDisplayName = AssettoCorsaContentNames.ResolveTrackDisplayName(acInstall, trackId)
        });
    }

    /// <summary>List native setup files visible for (carId, trackId).</summary>
    public SetupLibraryResult<IReadOnlyList<NativeSetupFileInfo>> ListNative(string simulatorId, string carId, string trackId)
    {
        // The connector must be available before its folder is listed.
        var connector = _registry.Get(simulatorId);
        if (connector.Status != SetupConnectorStatus.Available)
            return Fail<IReadOnlyList<NativeSetupFileInfo>>(SetupLibraryError.ConnectorUnavailable, SetupSupportMessage.Unsupported(connector));

        var root = _paths.GetRoot(simulatorId);
        var files = connector.ListSetups(root, carId, trackId);
        // An empty folder is reported as EmptySource, so a successful result always carries at
        // least one file.
        if (files.Count == 0)
            return Fail<IReadOnlyList<NativeSetupFileInfo>>(SetupLibraryError.EmptySource, Loc.T("setups.emptyFolder"));
        return Ok(files);
    }

    /// <summary>
    /// Import a native file from the sim folder. The library stores a frozen
    /// snapshot + raw block as version 1. Errors are surfaced via the result.
    /// </summary>
    public SetupLibraryResult<SetupSummaryDto> Import(
        string simulatorId,
        string carId,
        string trackId,
        string nativeName,
        string libraryName,
        string note,
        ApiClient? api,
        string? forcedName = null)
    {
        // Connector availability is checked first, so the remaining steps run only for an
        // available simulator.
        var connector = _registry.Get(simulatorId);
        if (connector.Status != SetupConnectorStatus.Available)
            return Fail<SetupSummaryDto>(SetupLibraryError.ConnectorUnavailable, SetupSupportMessage.Unsupported(connector));

        // A non-blank forcedName overrides libraryName. The chosen value becomes setup.Name, which
        // Apply later uses as the native file name (name + ".ini" or ".svm").
        var libraryFileName = string.IsNullOrWhiteSpace(forcedName) ? libraryName : forcedName;
        // The name is checked before it can reach a file path, because Apply builds paths from
        // setup.Name.
        if (!AssettoCorsaSetupIO.IsSafeFileName(libraryFileName))
            return Fail<SetupSummaryDto>(SetupLibraryError.WriteFailed, Loc.T("setups.badFileName"));
        // Names are unique among active setups sharing simulator, car and track. This check runs
        // before any file I/O, so a conflict is reported without reading the source.
        if (_store.NameExistsActive(simulatorId, carId, trackId, libraryFileName))
            return Fail<SetupSummaryDto>(SetupLibraryError.NameConflict, Loc.T("setups.nameConflict"));
        // AMS2 files carry no car or track for this service, so both must come from the caller.
        if (IsAms2(simulatorId) && (string.IsNullOrWhiteSpace(carId) || string.IsNullOrWhiteSpace(trackId)))
            return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.needCarTrackFile"));

        var root = _paths.GetRoot(simulatorId);
        SetupSnapshot? snapshot;
        string? raw = null;
        string? sourcePath = null;
        // Each simulator reads its snapshot differently. sourcePath is kept as a hint on the
        // setup, and raw holds the file text where one is produced.
        if (IsAms2(simulatorId))
        {
            snapshot = connector.ReadSetup(root, carId, trackId, nativeName);
            // For AMS2, raw stays null. Apply later requires Snapshot.RawBytes for this simulator.
            if (snapshot != null) sourcePath = Ams2SetupIO.ResolveNativePath(root, nativeName);
        }
        else if (IsPista(simulatorId))
        {
            // For Pista, the raw text comes from the snapshot, and the hint path is
            // root/<car>/<name>.json.
            snapshot = connector.ReadSetup(root, carId, trackId, nativeName);
            raw = snapshot?.RawText;
            if (snapshot != null)
                sourcePath = Path.Combine(root, carId, Path.GetFileNameWithoutExtension(nativeName) + ".json");
        }
        else if (IsLmu(simulatorId))
        {
            // For LMU, the hint path is root/<track>/<name>.svm, which matches the layout ApplyLmu
            // writes to.
            snapshot = LmuSetupIO.ReadSetup(root, carId, trackId, nativeName, out raw);
            if (snapshot != null) sourcePath = Path.Combine(root, trackId, Path.GetFileNameWithoutExtension(nativeName) + ".svm");
        }
        else
        {
            // The Assetto Corsa reader returns both the raw text and the resolved source path
            // itself.
            snapshot = AssettoCorsaSetupIO.ReadSetup(root, carId, trackId, nativeName, out raw, out sourcePath);
        }
        // When the read fails, nothing is inserted.
        if (snapshot == null)
            return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.readFailed"));

        var (uploadedById, uploadedByName) = ResolveOwner(api);
        // The setup row and version 1 are created in one store call, with the same owner recorded
        // for both. A blank note is replaced by the localized "imported from sim" text.
        var summary = _store.InsertSetupWithFirstVersion(
            simulatorId,
            carId,
            trackId,
            libraryFileName,
            uploadedById,
            uploadedByName,
            snapshot,
            raw,
            note: string.IsNullOrWhiteSpace(note) ? Loc.T("setups.importedFromSim") : note,
            versionUploadedById: uploadedById,
            versionUploadedByName: uploadedByName,
            sourcePathHint: sourcePath);
        // The returned summary is enriched like any listed setup.
        EnrichDisplayNames(summary);
        return Ok(summary);
    }

    public SetupLibraryResult<SetupSummaryDto> ImportFromFile(
        string simulatorId,
        string filePath,
        string libraryName,
        string note,
        ApiClient? api,
        string? carId = null,
        string? trackId = null)
    {
        // This variant takes a path the user picked rather than a name inside the sim folder. Car
        // and track are optional inputs.
        var connector = _registry.Get(simulatorId);
        if (connector.Status != SetupConnectorStatus.Available)
            return Fail<SetupSummaryDto>(SetupLibraryError.ConnectorUnavailable, SetupSupportMessage.Unsupported(connector));

        var root = _paths.GetRoot(simulatorId);
        // Null ids become empty strings, so the blank checks and the store key never see null.
        var carIdResolved = carId ?? string.Empty;
        var trackIdResolved = trackId ?? string.Empty;
        string nativeName;
        SetupSnapshot? ams2Snap;
        string? rawText = null;
        if (IsAms2(simulatorId))
        {
            // AMS2 still needs car and track from the caller, because the file path does not give
            // them.
            if (string.IsNullOrWhiteSpace(carIdResolved) || string.IsNullOrWhiteSpace(trackIdResolved))
                return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.needCarTrackFile"));
            ams2Snap = Ams2SetupIO.ReadSetupFile(filePath);
            nativeName = Path.GetFileName(filePath);
        }
        else if (IsPista(simulatorId))
        {
            // Pista's car id is the file's parent folder. Its track id is always empty, because
            // Pista setups are keyed by car only throughout this class.
            var native = IdentifyPistaFile(filePath);
            if (!native.Ok) return Fail<SetupSummaryDto>(native.Error, native.Message!);
            carIdResolved = native.Value!.CarId;
            trackIdResolved = string.Empty;
            nativeName = native.Value.NativeName;
            // After the path check, the connector reads the snapshot by car and native name.
            ams2Snap = connector.ReadSetup(root, carIdResolved, "", nativeName);
            rawText = ams2Snap?.RawText;
        }
        else if (IsLmu(simulatorId))
        {
            // LMU replaces any caller-supplied car and track with the values identified from the
            // file.
            if (!LmuSetupIO.TryIdentify(filePath, out carIdResolved, out trackIdResolved, out nativeName))
                return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.lmuRejected"));
            ams2Snap = LmuSetupIO.ReadSetupFile(filePath, out rawText);
        }
        else
        {
            // Assetto Corsa also replaces the caller's ids with those parsed from the path under
            // the configured root.
            if (!AssettoCorsaContentNames.TryParseSetupFilePath(root, filePath, out carIdResolved, out trackIdResolved, out nativeName))
                return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.detectAcPath"));

            ams2Snap = AssettoCorsaSetupIO.ReadSetupFile(filePath, out rawText);
        }

        // A blank library name falls back to the native name. A given name is trimmed.
        var importName = string.IsNullOrWhiteSpace(libraryName) ? nativeName : libraryName.Trim();
        if (!AssettoCorsaSetupIO.IsSafeFileName(importName))
            return Fail<SetupSummaryDto>(SetupLibraryError.WriteFailed, Loc.T("setups.badFileName"));
        // The name checks run before the null-snapshot check, so a name problem is reported even
        // when the file could not be read.
        if (_store.NameExistsActive(simulatorId, carIdResolved, trackIdResolved, importName))
            return Fail<SetupSummaryDto>(SetupLibraryError.NameConflict, Loc.T("setups.nameConflict"));

        if (ams2Snap == null)
            return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.readFailed"));

        var (uploadedById, uploadedByName) = ResolveOwner(api);
        // The picked file path becomes the source hint.
        var summary = _store.InsertSetupWithFirstVersion(
            simulatorId,
            carIdResolved,
            trackIdResolved,
            importName,
            uploadedById,
            uploadedByName,
            ams2Snap,
            rawText,
            string.IsNullOrWhiteSpace(note) ? Loc.T("setups.importedFromSim") : note,
            versionUploadedById: uploadedById,
            versionUploadedByName: uploadedByName,
            sourcePathHint: filePath);
        EnrichDisplayNames(summary);
        return Ok(summary);
    }

    /// <summary>
    /// Import a setup captured from a <b>live</b> session that has no file on
    /// disk. The setup becomes a native library entry with version 1 (the
    /// captured snapshot) and no native file is written.
    /// </summary>
    public SetupLibraryResult<SetupSummaryDto> ImportLiveCapture(
        string simulatorId,
        string carId,
        string trackId,
        string libraryName,
        string note,
        SetupSnapshot snapshot,
        ApiClient? api)
    {
        // The connector check runs before any validation of the captured data.
        var connector = _registry.Get(simulatorId);
        if (connector.Status != SetupConnectorStatus.Available)
            return Fail<SetupSummaryDto>(SetupLibraryError.ConnectorUnavailable, SetupSupportMessage.Unsupported(connector));
        // Live captures are refused for Pista. Pista captures go through ImportPistaSnapshot
        // instead.
        if (IsPista(simulatorId))
            return Fail<SetupSummaryDto>(SetupLibraryError.LiveCaptureNotWritable, Loc.T("setups.pista.readOnly"));
        // A live capture has no file to identify car and track from, so the session must provide
        // both.
        if (string.IsNullOrWhiteSpace(carId) || string.IsNullOrWhiteSpace(trackId))
            return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.needSessionCarTrack"));

        string? capturedText = null;
        if (IsLmu(simulatorId))
        {
            // The snapshot is cloned before being changed, leaving the caller's object as it was.
            snapshot = CloneSnapshot(snapshot);
            snapshot.RawBytes = null;
            // The raw text is kept as the version text only when LmuSetupIO.Parse accepts it.
            // Otherwise no text is stored, and ApplyLmu later refuses the version as not writable.
            capturedText = LmuSetupIO.Parse(snapshot.RawText, snapshot.SetupName ?? "setup") is not null
                ? snapshot.RawText
                : null;
            // Once the text is carried separately in capturedText, it is cleared from the
            // snapshot.
            snapshot.RawText = null;
            // The session's track id is replaced by a resolved LMU track folder when one is found,
            // so the entry uses the same key as file-based imports.
            var folder = LmuTrackNames.Folder(trackId, LmuTrackTitles(), _paths.GetRoot("lmu"));
            if (folder is not null) trackId = folder;
        }

        // A blank name falls back to the localized "live capture" text.
        var fileName = string.IsNullOrWhiteSpace(libraryName) ? Loc.T("setups.liveCapture") : libraryName.Trim();
        if (!AssettoCorsaSetupIO.IsSafeFileName(fileName))
            return Fail<SetupSummaryDto>(SetupLibraryError.WriteFailed, Loc.T("setups.badName"));

        // The library key is the Content Manager folder name. SimHub's session
        // car id is its own path segment and can spell differently while
        // naming the same folder setup.ini reports.
        if (simulatorId.Equals("assetto_corsa", StringComparison.OrdinalIgnoreCase))
        {
            var installPath = TrackImageService.GetAssettoCorsaInstallPath();
            var setupCarFolder = AssettoCorsaContentNames.TryGetCarFolderFromSnapshot(snapshot);
            // The car folder named in the captured setup data takes priority over the session's
            // car id. Both ids are then normalized against the install.
            carId = AssettoCorsaContentNames.ResolveCarFolderId(installPath, setupCarFolder ?? carId);
            trackId = AssettoCorsaContentNames.ResolveTrackFolderId(installPath, trackId);
        }

        // Conflicts are checked after the ids are normalized, so the check uses the same keys the
        // insert will store.
        if (_store.NameExistsActive(simulatorId, carId, trackId, fileName))
            return Fail<SetupSummaryDto>(SetupLibraryError.NameConflict, Loc.T("setups.nameConflict"));

        var (uploadedById, uploadedByName) = ResolveOwner(api);
        // A live capture has no source file, so the source hint is null.
        var summary = _store.InsertSetupWithFirstVersion(
            simulatorId,
            carId,
            trackId,
            fileName,
            uploadedById,
            uploadedByName,
            snapshot,
            capturedText,
            note: string.IsNullOrWhiteSpace(note) ? Loc.T("setups.liveFromTelemetry") : note,
            versionUploadedById: uploadedById,
            versionUploadedByName: uploadedByName,
            sourcePathHint: null);
        EnrichDisplayNames(summary);
        return Ok(summary);
    }

    public SetupLibraryResult<SetupVersionDto> SaveVersion(
        Guid setupId, SetupSnapshot snapshot, string? rawText, string name, string note, ApiClient? api)
    {
        // Every version must belong to an existing setup.
        var setup = _store.GetSetup(setupId);
        if (setup == null) return Fail<SetupVersionDto>(SetupLibraryError.NotFound, Loc.T("setups.notFound"));
        // For Pista, a version is accepted only if the snapshot is exactly its own native parse:
        // RawBytes must parse, there must be one "setupGuardados" section, and it must have the
        // same key count and identical values for every key. Any difference is rejected as
        // read-only.
        if (IsPista(setup.SimulatorId))
        {
            var native = snapshot.RawBytes is { } raw
                ? PistaSetupConnector.Parse(raw, snapshot.SetupName)
                : null;
            if (native is null || snapshot.Sections.Count != 1 ||
                !snapshot.Sections.TryGetValue("setupGuardados", out var edited) ||
                edited.Count != native.Sections["setupGuardados"].Count ||
                edited.Any(p => !native.Sections["setupGuardados"].TryGetValue(p.Key, out var value) || value != p.Value))
            {
                return Fail<SetupVersionDto>(SetupLibraryError.ParseWarning, Loc.T("setups.pista.readOnly"));
            }
            // The freshly parsed snapshot replaces the caller's object, together with its raw
            // text. The stored content is therefore the parser's output, tagged with the setup's
            // car id.
            native.NativeCarId = setup.CarId;
            snapshot = native;
            rawText = native.RawText;
        }

        // The active version is the baseline for detecting changes and for the default name and
        // tags.
        var prev = _store.GetVersion(setup.ActiveVersionId);
        // The hash covers both the snapshot and the raw text. Identical content, compared ignoring
        // case, creates no version and returns NoChanges.
        var newHash = SetupContentHasher.Compute(snapshot, rawText);
        if (prev != null && string.Equals(prev.ContentHash, newHash, StringComparison.OrdinalIgnoreCase))
        {
            return Fail<SetupVersionDto>(SetupLibraryError.NoChanges, Loc.T("setups.noChanges"));
        }

        // The version name is the given name, trimmed. If that is blank, the previous version's
        // name is used, and then the setup name. For example, name "" with a previous name "Qualy"
        // gives "Qualy".
        var versionName = string.IsNullOrWhiteSpace(name) ? (string.IsNullOrWhiteSpace(prev?.Name) ? setup.Name : prev.Name) : name.Trim();
        // This fails only when all three candidate names are blank.
        if (string.IsNullOrWhiteSpace(versionName))
            return Fail<SetupVersionDto>(SetupLibraryError.WriteFailed, Loc.T("setups.versionNameRequired"));

        var (uploadedById, uploadedByName) = ResolveOwner(api);
        // A null note becomes an empty string. The previous version's tags carry over to the new
        // version.
        var version = _store.AddVersion(
            setupId, snapshot, rawText,
            name: versionName,
            note: note?.Trim() ?? string.Empty,
            uploadedById: uploadedById,
            uploadedByName: uploadedByName,
            restoredFromVersionId: null,
            tags: prev?.Tags);
        return Ok(version);
    }

    public SetupLibraryResult<SetupVersionDto> RestoreVersion(Guid setupId, Guid versionId, ApiClient? api)
    {
        var setup = _store.GetSetup(setupId);
        var source = _store.GetVersion(versionId);
        // The version must exist and belong to this setup. A version id from another setup is
        // reported as not found.
        if (setup == null || source == null || source.SetupId != setupId)
            return Fail<SetupVersionDto>(SetupLibraryError.NotFound, Loc.T("setups.versionNotFound"));

        var (uploadedById, uploadedByName) = ResolveOwner(api);
        // The restored version's name is the source version's name, or the setup name if that is
        // blank. The note records it through the localized "restored from" text.
        var restoreName = string.IsNullOrWhiteSpace(source.Name) ? setup.Name : source.Name;
        var restoreNote = Loc.T("setups.restoredFrom", restoreName);
        // A restore adds a new version rather than editing the old one. CloneSnapshot gives it a
        // fresh RecordedAt, and restoredFromVersionId links it back to the source.
        var version = _store.AddVersion(
            setupId,
            CloneSnapshot(source.Snapshot),
            source.RawText,
            name: restoreName,
            note: restoreNote,
            uploadedById: uploadedById,
            uploadedByName: uploadedByName,
            restoredFromVersionId: source.Id,
            tags: source.Tags);
        return Ok(version);
    }

    public void SetTags(Guid versionId, IEnumerable<string> tags) => _store.SetTags(versionId, tags);

    /// <summary>
    /// Renaming validates the new name as a file name and checks conflicts against other active
    /// setups, excluding this one.
    /// </summary>
    public SetupLibraryResult<bool> Rename(Guid setupId, string newName)
    {
        var setup = _store.GetSetup(setupId);
        if (setup == null) return Fail<bool>(SetupLibraryError.NotFound, Loc.T("setups.notFound"));
        if (!AssettoCorsaSetupIO.IsSafeFileName(newName))
            return Fail<bool>(SetupLibraryError.WriteFailed, Loc.T("setups.invalidName"));
        if (_store.NameExistsActive(setup.SimulatorId, setup.CarId, setup.TrackId, newName, excludeSetupId: setupId))
            return Fail<bool>(SetupLibraryError.NameConflict, Loc.T("setups.activeNameConflict"));
        _store.Rename(setupId, newName);
        return Ok(true);
    }

    public void MoveToTrash(Guid setupId) => _store.MoveToTrash(setupId);

    /// <summary>
    /// Restoring can rename the setup so that it does not clash with an active setup that took its
    /// name while it was trashed.
    /// </summary>
    public SetupLibraryResult<bool> RestoreFromTrash(Guid setupId, string? renameIfNeeded = null)
    {
        var setup = _store.GetSetup(setupId);
        if (setup == null) return Fail<bool>(SetupLibraryError.NotFound, Loc.T("setups.notFound"));
        var target = renameIfNeeded ?? setup.Name;
        // The conflict check excludes this setup's own id.
        if (_store.NameExistsActive(setup.SimulatorId, setup.CarId, setup.TrackId, target, excludeSetupId: setupId))
            return Fail<bool>(SetupLibraryError.NameConflict, Loc.T("setups.restoreNameConflict"));
        // The rename runs before the restore, so the setup never becomes active under the
        // conflicting name.
        if (!string.IsNullOrWhiteSpace(renameIfNeeded) && renameIfNeeded != setup.Name)
            _store.Rename(setupId, renameIfNeeded);
        _store.RestoreFromTrash(setupId);
        return Ok(true);
    }

    public void DeletePermanently(Guid setupId) => _store.DeletePermanently(setupId);

    public TrashEmptyResult EmptyTrash() => _store.EmptyTrash();

    /// <summary>
    /// Write the selected version to the simulator. Refuses when the native
    /// file exists but its content differs from the library version (silent
    /// overwrite is never allowed); <paramref name="confirmOverwrite"/> must
    /// be true to proceed.
    /// </summary>
    public SetupLibraryResult<bool> Apply(Guid setupId, Guid? versionId, bool confirmOverwrite, ApiClient? api, bool confirmCarMismatch = false, string? sessionCar = null)
    {
        // Apply checks, in order: the setup exists, the connector is available, and the version
        // belongs to the setup.
        var setup = _store.GetSetup(setupId);
        if (setup == null) return Fail<bool>(SetupLibraryError.NotFound, Loc.T("setups.notFound"));
        var connector = _registry.Get(setup.SimulatorId);
        if (connector.Status != SetupConnectorStatus.Available)
            return Fail<bool>(SetupLibraryError.ConnectorUnavailable, SetupSupportMessage.Unsupported(connector));

        // A null versionId applies the setup's active version.
        var version = _store.GetVersion(versionId ?? setup.ActiveVersionId);
        if (version == null || version.SetupId != setupId)
            return Fail<bool>(SetupLibraryError.NotFound, Loc.T("setups.versionNotFound"));

        // An AMS2 version without raw bytes, such as a live capture, cannot be written as a native
        // file.
        if (IsAms2(setup.SimulatorId) &&
            (version.Snapshot.RawBytes == null || version.Snapshot.RawBytes.Length == 0))
        {
            return Fail<bool>(SetupLibraryError.LiveCaptureNotWritable, Loc.T("setups.liveNoVts"));
        }

        var root = _paths.GetRoot(setup.SimulatorId);
        // Pista writes a separate copy under a generated name rather than the setup's own file.
        // See ApplyPistaCopy.
        if (IsPista(setup.SimulatorId)) return ApplyPistaCopy(setup, version, root);
        if (IsAms2(setup.SimulatorId))
        {
            // The native file name comes from the snapshot's SetupName or the source hint. Without
            // one, nothing is written.
            var native = NativeFileName(setup, version);
            if (string.IsNullOrWhiteSpace(native) || !Ams2SetupIO.IsSafeNativeName(native))
                return Fail<bool>(SetupLibraryError.WriteFailed, Loc.T("setups.noNativeFilename"));
            // Path.GetFileName strips any directory part, so the target sits directly in root.
            var aPath = Path.Combine(root, Path.GetFileName(native));
            if (File.Exists(aPath))
            {
                // If the target file exists, its content hash is compared with the version's.
                // Matching content is written again without asking. Differing or unreadable
                // content needs confirmOverwrite.
                var current = Ams2SetupIO.ReadSetupFile(aPath);
                if (current != null)
                {
                    var currentHash = SetupContentHasher.Compute(current, null);
                    if (!string.Equals(currentHash, version.ContentHash, StringComparison.OrdinalIgnoreCase) && !confirmOverwrite)
                        return Fail<bool>(SetupLibraryError.NeedsOverwriteConfirm, Loc.T("setups.ams2Differs"));
                }
                else if (!confirmOverwrite)
                    return Fail<bool>(SetupLibraryError.NeedsOverwriteConfirm, Loc.T("setups.fileExistsOverwrite"));
            }
            try
            {
                // Any exception from the write becomes a WriteFailed result carrying the exception
                // message.
                connector.WriteSetup(root, setup.CarId, setup.TrackId, native, version.Snapshot, version.RawText);
                return Ok(true);
            }
            catch (Exception ex) { return Fail<bool>(SetupLibraryError.WriteFailed, Loc.T("setups.writeFailed", ex.Message)); }
        }

        if (IsLmu(setup.SimulatorId))
            return ApplyLmu(setup, version, root, confirmOverwrite, confirmCarMismatch, sessionCar);

        // The Assetto Corsa target is root/<car>/<track>/<name>.ini, built from the setup name
        // rather than the version name.
        var nativePath = System.IO.Path.Combine(root, setup.CarId, setup.TrackId, setup.Name + ".ini");
        if (File.Exists(nativePath))
        {
            // The existing file is read by name with its raw text, so its hash is computed the
            // same way as at import.
            var current = AssettoCorsaSetupIO.ReadSetup(root, setup.CarId, setup.TrackId, setup.Name, out var currentRaw, out _);
            if (current != null)
            {
                var currentHash = SetupContentHasher.Compute(current, currentRaw);
                if (!string.Equals(currentHash, version.ContentHash, StringComparison.OrdinalIgnoreCase) && !confirmOverwrite)
                    return Fail<bool>(SetupLibraryError.NeedsOverwriteConfirm, Loc.T("setups.simFileDiffers"));
            }
            else if (!confirmOverwrite)
                return Fail<bool>(SetupLibraryError.NeedsOverwriteConfirm, Loc.T("setups.fileExistsOverwrite"));
        }
        try
        {
            // Same exception-to-result rule as the AMS2 branch.
            connector.WriteSetup(root, setup.CarId, setup.TrackId, setup.Name, version.Snapshot, version.RawText);
            return Ok(true);
        }
        catch (Exception ex) { return Fail<bool>(SetupLibraryError.WriteFailed, Loc.T("setups.writeFailed", ex.Message)); }
    }

    public List<SetupDiffRow> Compare(Guid leftVersionId, Guid rightVersionId)
    {
        // Either id may be missing, which leaves the corresponding side null.
        var left = _store.GetVersion(leftVersionId);
        var right = _store.GetVersion(rightVersionId);
        var leftSetup = left != null ? _store.GetSetup(left.SetupId) : null;
        // The adapter is chosen from the left version's simulator only. Both documents are built
        // with the left setup's car id.
        var adapter = leftSetup != null ? _garage.Get(leftSetup.SimulatorId) : null;
        if (adapter is not null && left?.Snapshot is not null && right?.Snapshot is not null)
        {
            // An empty snapshot RawText is filled from the version's stored raw text, so the
            // adapter can parse it. This writes to the version objects the store returned.
            if (string.IsNullOrEmpty(left.Snapshot.RawText)) left.Snapshot.RawText = left.RawText;
            if (string.IsNullOrEmpty(right.Snapshot.RawText)) right.Snapshot.RawText = right.RawText;
            var leftDocument = adapter.ToDocument(left.Snapshot, leftSetup!.CarId);
            var rightDocument = adapter.ToDocument(right.Snapshot, leftSetup.CarId);
            // Document rows are mapped into SetupDiffRow: Label becomes Section, and FieldId
            // becomes Key.
            return SetupDocumentDiff.Diff(leftDocument, rightDocument)
                .Select(row => new SetupDiffRow
                {
                    Section = row.Label,
                    Corner = row.Corner,
                    Key = row.FieldId,
                    LeftValue = row.LeftValue,
                    RightValue = row.RightValue
                })
                .ToList();
        }

        // Without an adapter or with a missing snapshot, the generic diff runs and receives the
        // possibly-null snapshots.
        return SetupDiffService.Diff(left?.Snapshot, right?.Snapshot);
    }

    /// <summary>
    /// Suggest a unique restore name (with a numeric suffix when needed).
    /// </summary>
    public string SuggestRestoreName(SetupSummaryDto setup)
    {
        // The plain localized restore name is tried first, excluding this setup's own id.
        var baseName = Loc.T("setups.restoredName", setup.Name);
        if (!_store.NameExistsActive(setup.SimulatorId, setup.CarId, setup.TrackId, baseName, excludeSetupId: setup.Id))
            return baseName;
        // Numbered variants n = 2 through 49 are tried next, which is 48 candidates.
        for (int n = 2; n < 50; n++)
        {
            var candidate = Loc.T("setups.restoredNameN", setup.Name, n);
            if (!_store.NameExistsActive(setup.SimulatorId, setup.CarId, setup.TrackId, candidate, excludeSetupId: setup.Id))
                return candidate;
        }
        // If all of those are taken, the name gets the local time appended as HHmmss. For example,
        // 14:05:09 gives "Name 140509".
        return setup.Name + " " + DateTime.Now.ToString("HHmmss");
    }

    // Operates on a copy: editing the live snapshot's RawBytes would corrupt
    // the selected telemetry snapshot.
    private static SetupSnapshot CloneSnapshot(SetupSnapshot s)
    {
        // RecordedAt is set to the current UTC time, not copied. The arrays are cloned. Empty
        // RawBytes become null. RawText is shared, since strings are immutable.
        var clone = new SetupSnapshot
        {
            SetupName = s.SetupName,
            NativeCarId = s.NativeCarId,
            RecordedAt = DateTime.UtcNow,
            FrontBrakeBias = s.FrontBrakeBias,
            BrakePower = s.BrakePower,
            DifferentialPower = s.DifferentialPower,
            DifferentialCoast = s.DifferentialCoast,
            FrontWing = s.FrontWing,
            RearWing = s.RearWing,
            TyrePressuresCold = (float[])s.TyrePressuresCold.Clone(),
            CamberAngles = (float[])s.CamberAngles.Clone(),
            ToeAngles = (float[])s.ToeAngles.Clone(),
            RawBytes = s.RawBytes is { Length: > 0 } bytes ? (byte[])bytes.Clone() : null,
            RawText = s.RawText,
            Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        };
        // Sections are copied one level deep, and both levels use case-insensitive keys whatever
        // comparer the source used.
        foreach (var section in s.Sections)
            clone.Sections[section.Key] = new Dictionary<string, string>(section.Value, StringComparer.OrdinalIgnoreCase);
        return clone;
    }

    private void EnrichDisplayNames(SetupSummaryDto setup)
    {
        // AMS2 has no name lookup, so the ids are shown as display names.
        if (setup.SimulatorId.Equals("ams2", StringComparison.OrdinalIgnoreCase))
        {
            setup.CarDisplayName = setup.CarId;
            setup.TrackDisplayName = setup.TrackId;
            return;
        }
        // LMU may move the setup to a resolved track folder while computing its display name.
        if (IsLmu(setup.SimulatorId))
        {
            AlignLmuCircuit(setup);
            return;
        }
        // Simulators other than AMS2, LMU and Assetto Corsa, such as Pista, keep whatever display
        // names they already have.
        if (!setup.SimulatorId.Equals("assetto_corsa", StringComparison.OrdinalIgnoreCase))
            return;

        var acInstall = TrackImageService.GetAssettoCorsaInstallPath();
        // The ids are normalized to install folder ids only for the lookup. The stored CarId and
        // TrackId on the summary are left unchanged.
        var carId = AssettoCorsaContentNames.ResolveCarFolderId(acInstall, setup.CarId);
        var trackId = AssettoCorsaContentNames.ResolveTrackFolderId(acInstall, setup.TrackId);
        setup.CarDisplayName = AssettoCorsaContentNames.ResolveCarDisplayName(acInstall, carId);
        setup.TrackDisplayName = AssettoCorsaContentNames.ResolveTrackDisplayName(acInstall, trackId);
    }

    private SetupLibraryResult<bool> ApplyLmu(SetupSummaryDto setup, SetupVersionDto version, string? root,
        bool confirmOverwrite, bool confirmCarMismatch, string? sessionCar)
    {
        // LMU is written from raw text, so a version without it, such as an unparseable live
        // capture, cannot be applied.
        if (string.IsNullOrEmpty(version.RawText))
            return Fail<bool>(SetupLibraryError.LiveCaptureNotWritable, Loc.T("setups.lmuNoFile"));
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return Fail<bool>(SetupLibraryError.WriteFailed, Loc.T("setups.lmuNoFolder"));

        // The car check runs only when the session car is known. A match that SetupNameMatch does
        // not rate as strong needs confirmCarMismatch.
        if (!string.IsNullOrWhiteSpace(sessionCar) && !SetupNameMatch.IsStrong(SetupNameMatch.Score(setup.CarId, sessionCar)) && !confirmCarMismatch)
            return Fail<bool>(SetupLibraryError.NeedsCarConfirm, Loc.T("setups.lmuCarDiffers"));

        // The target is root/<track>/<setup name>.svm.
        var path = Path.Combine(root, setup.TrackId, setup.Name + ".svm");
        if (File.Exists(path))
        {
            string? current;
            // An IOException while reading leaves current null. An unreadable existing file then
            // needs confirmOverwrite like a changed one.
            try { current = File.ReadAllText(path); }
            catch (IOException) { current = null; }
            if (current is null)
            {
                if (!confirmOverwrite) return Fail<bool>(SetupLibraryError.NeedsOverwriteConfirm, Loc.T("setups.fileExistsOverwrite"));
            }
            else if (!string.Equals(SetupContentHasher.Compute(new SetupSnapshot(), current), version.ContentHash, StringComparison.OrdinalIgnoreCase) && !confirmOverwrite)
                return Fail<bool>(SetupLibraryError.NeedsOverwriteConfirm, Loc.T("setups.simFileDiffers"));
        }

        try
        {
            var connector = _registry.Get(setup.SimulatorId);
            var snapshot = version.Snapshot;
            // RawBytes is cleared on the version's snapshot object before the write, so the
            // connector gets only the raw text.
            snapshot.RawBytes = null;
            connector.WriteSetup(root, setup.CarId, setup.TrackId, setup.Name, snapshot, version.RawText);
            return Ok(true);
        }
        catch (Exception ex) { return Fail<bool>(SetupLibraryError.WriteFailed, Loc.T("setups.writeFailed", ex.Message)); }
    }

    private static bool IsAms2(string simulatorId) => simulatorId.Equals("ams2", StringComparison.OrdinalIgnoreCase);
    private static bool IsLmu(string simulatorId) => simulatorId.Equals("lmu", StringComparison.OrdinalIgnoreCase);

    // Moves a setup onto the track folder its stored id resolves to, unless a
    // setup with the same name already lives there. The DisplayName is derived
    // from whatever id is stored, so it must be recomputed in step - the card
    // caption, not only the group key.
    private void AlignLmuCircuit(SetupSummaryDto setup)
    {
        // LMU car ids are shown as they are.
        setup.CarDisplayName = setup.CarId;
        var titles = LmuTrackTitles();

        // The stored track id is resolved against the title map and the LMU folder.
        var resolved = LmuTrackNames.Folder(setup.TrackId, titles, _paths.GetRoot("lmu"));
        // The setup moves only if the resolved folder differs from the stored id, compared
        // ignoring case, and no active setup with the same name and car already uses it.
        if (resolved is not null &&
            !resolved.Equals(setup.TrackId, StringComparison.OrdinalIgnoreCase) &&
            !_store.NameExistsActive(setup.SimulatorId, setup.CarId, resolved, setup.Name, excludeSetupId: setup.Id))
        {
            // The store is updated first and then the DTO, so callers see the same id that was
            // persisted.
            _store.SetTrackId(setup.Id, resolved);
            setup.TrackId = resolved;
        }

        // The display name is computed from the final id, whether or not the setup moved.
        setup.TrackDisplayName = LmuTrackNames.Display(setup.TrackId, titles);
    }

    private Dictionary<string, string> LmuTrackTitles()
    {
        var root = _paths.GetRoot("lmu");
        // The log sits two levels above the LMU root. For example, root "X\A\B" gives
        // "X\Log\trace.txt". A blank root gives an empty path.
        var logPath = string.IsNullOrWhiteSpace(root)
            ? string.Empty : Path.GetFullPath(Path.Combine(root, "..", "..", "Log", "trace.txt"));
        // A missing log gives DateTime.MinValue, which the cache check compares against.
        var logWrite = File.Exists(logPath) ? File.GetLastWriteTimeUtc(logPath) : DateTime.MinValue;
        // The cache is reused only when it exists, the log's write time and path are unchanged,
        // and either the archives have been read or there is no log.
        if (_lmuTrackTitles is not null && logWrite == _lmuTrackLogWrite &&
            string.Equals(logPath, _lmuTrackLogPath, StringComparison.OrdinalIgnoreCase) &&
            (_lmuArchivesRead || string.IsNullOrEmpty(logPath)))
        {
            return _lmuTrackTitles;
        }

        // Titles saved earlier are loaded from the title store and merged with those seen in the
        // logs.
        var saved = LmuTrackNameStore.Load();
        var observed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The archives are read before the current log. CopyTitles lets later entries win, so the
        // current log overrides archive entries with the same key.
        if (!_lmuArchivesRead && !string.IsNullOrEmpty(logPath))
        {
            // Archived logs are read once; later refreshes only reread the
            // current log.
            foreach (var file in OlderLogs(logPath))
                CopyTitles(observed, LmuSetupLog.TrackTitles(ReadSharedText(file), root));
            _lmuArchivesRead = true;
        }
        CopyTitles(observed, LmuSetupLog.TrackTitles(ReadSharedText(logPath), root));

        // The saved and observed titles are combined. The merged map is written back only when
        // LmuTrackNames.Same reports a difference.
        var titles = LmuTrackNames.Merge(saved, observed);
        if (!LmuTrackNames.Same(saved, titles))
        {
            // Save failures from I/O or access are ignored, so the in-memory cache still updates.
            try { LmuTrackNameStore.Save(titles); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // The cache key is recorded together with the titles, for the next call's check.
        _lmuTrackTitles = titles;
        _lmuTrackLogWrite = logWrite;
        _lmuTrackLogPath = logPath;
        return _lmuTrackTitles;
    }

    private static void CopyTitles(Dictionary<string, string> target, IReadOnlyDictionary<string, string> source)
    {
        // Later entries overwrite earlier ones with the same key.
        foreach (var entry in source) target[entry.Key] = entry.Value;
    }

    // Archived logs (trace_*.txt) beside `current`, in name order.
    private static IEnumerable<string> OlderLogs(string current)
    {
        // Without the log's directory, the sequence is empty.
        var directory = Path.GetDirectoryName(current);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) yield break;

        List<string>? files;
        // The file list is built inside the try, because C# does not allow yield return inside a
        // try block that has a catch. A listing failure ends the sequence empty.
        try { files = Directory.EnumerateFiles(directory, "trace_*.txt").OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch (IOException) { yield break; }
        catch (UnauthorizedAccessException) { yield break; }

        foreach (var file in files)
        {
            // The current log itself is skipped, because LmuTrackTitles reads it separately.
            if (!file.Equals(current, StringComparison.OrdinalIgnoreCase)) yield return file;
        }
    }

    // Reads with shared access, so a log the game is still appending to
    // returns null on failure instead of throwing.
    private static string? ReadSharedText(string? path)
    {
        // A blank path or a missing file returns null without opening anything.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            // FileShare.ReadWrite lets the read open a file that another process is still writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static string? NativeFileName(SetupSummaryDto setup, SetupVersionDto ver)
    {
        // The snapshot's SetupName is preferred when it is a valid native name. A source hint with
        // a native extension comes next. Null makes Apply fail with noNativeFilename.
        if (!string.IsNullOrWhiteSpace(ver.Snapshot.SetupName) && Ams2SetupIO.IsSafeNativeName(ver.Snapshot.SetupName))
            return Path.GetFileName(ver.Snapshot.SetupName);
        if (!string.IsNullOrWhiteSpace(setup.SourcePathHint) && Ams2SetupIO.IsNativeExtension(setup.SourcePathHint))
            return Path.GetFileName(setup.SourcePathHint);
        return null;
    }

    /// <summary>
    /// Blank values never match. Matching ignores case.
    /// </summary>
    private static bool Contains(string? value, string text)
        => !string.IsNullOrWhiteSpace(value) && value.Contains(text, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ok leaves Message unset. Fail leaves Value at its default. ApplyPistaCopy builds its own
    /// result so that it can return a message on success.
    /// </summary>
    private static SetupLibraryResult<T> Ok<T>(T value) => new() { Ok = true, Value = value, Error = SetupLibraryError.None };
    private static SetupLibraryResult<T> Fail<T>(SetupLibraryError err, string msg) => new() { Ok = false, Error = err, Message = msg };
    private static bool IsPista(string simulatorId) => simulatorId.Equals("pista_motorsport", StringComparison.OrdinalIgnoreCase);

    private SetupLibraryResult<NativeSetupFileInfo> IdentifyPistaFile(string filePath)
    {
        try
        {
            // Both paths are normalized to full paths before they are compared.
            var root = Path.GetFullPath(_paths.GetRoot("pista_motorsport"));
            var full = Path.GetFullPath(filePath);
            // The file's grandparent must equal the root, ignoring one trailing separator, and the
            // file must end in ".json". For example, root "D:\P\" with "D:\P\car1\s.json" passes,
            // but "D:\P\car1\sub\s.json" fails.
            if (!string.Equals(Path.GetDirectoryName(Path.GetDirectoryName(full)), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                || !full.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return Fail<NativeSetupFileInfo>(SetupLibraryError.EmptySource, Loc.T("setups.pista.path"));
            }

            // Car id is the parent folder's name, and the native name is the file name without
            // ".json".
            var carId = Path.GetFileName(Path.GetDirectoryName(full))!;
            var fileName = Path.GetFileNameWithoutExtension(full);
            var connector = _registry.Get("pista_motorsport");
            // Reading through the connector confirms that the content parses, not just that the
            // path has the right form.
            var snapshot = connector.ReadSetup(root, carId, string.Empty, fileName);
            if (snapshot is null)
                return Fail<NativeSetupFileInfo>(SetupLibraryError.EmptySource, Loc.T("setups.readFailed"));
            // Modification time and size are returned with the identification for display.
            var info = new FileInfo(full);
            return Ok(new NativeSetupFileInfo
            {
                NativeName = fileName,
                FullPath = full,
                CarId = carId,
                CarDisplayName = carId,
                TrackId = string.Empty,
                LastWriteUtc = info.LastWriteTimeUtc,
                LengthBytes = info.Length
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Fail<NativeSetupFileInfo>(SetupLibraryError.EmptySource, Loc.T("setups.pista.path"));
        }
    }

    public SetupLibraryResult<SetupSummaryDto> ImportPistaSnapshot(
        SetupSnapshot snapshot, string libraryName, string note, ApiClient api)
    {
        // The captured car id becomes a folder and key, so it must be non-blank and a valid file
        // name.
        var carId = snapshot.NativeCarId;
        if (string.IsNullOrWhiteSpace(carId) || !AssettoCorsaSetupIO.IsSafeFileName(carId))
            return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.readFailed"));

        // If PistaSessionSetupSelection.CloneNative returns null, the capture is rejected.
        var captured = PistaSessionSetupSelection.CloneNative(snapshot);
        if (captured is null)
            return Fail<SetupSummaryDto>(SetupLibraryError.EmptySource, Loc.T("setups.readFailed"));

        // There is no default name here: a blank name trims to an empty string and goes to the
        // name check.
        var fileName = libraryName.Trim();
        if (!AssettoCorsaSetupIO.IsSafeFileName(fileName))
            return Fail<SetupSummaryDto>(SetupLibraryError.WriteFailed, Loc.T("setups.badName"));
        // Pista entries are keyed by car with an empty track id, matching ImportFromFile.
        if (_store.NameExistsActive("pista_motorsport", carId, "", fileName))
            return Fail<SetupSummaryDto>(SetupLibraryError.NameConflict, Loc.T("setups.nameConflict"));

        var owner = ResolveOwner(api);
        // The note is stored as given, with no default text and no source path hint.
        var summary = _store.InsertSetupWithFirstVersion(
            "pista_motorsport", carId, "", fileName, owner.UploadedById, owner.UploadedByName,
            captured, captured.RawText, note,
            versionUploadedById: owner.UploadedById, versionUploadedByName: owner.UploadedByName);
        EnrichDisplayNames(summary);
        return Ok(summary);
    }

    public SetupLibraryResult<SetupVersionDto> ImportPistaVersion(Guid setupId, string filePath, string note, ApiClient api)
    {
        var setup = _store.GetSetup(setupId);
        // The setup must exist and be a Pista setup.
        if (setup is null || !IsPista(setup.SimulatorId))
            return Fail<SetupVersionDto>(SetupLibraryError.NotFound, Loc.T("setups.notFound"));
        var native = IdentifyPistaFile(filePath);
        if (!native.Ok) return Fail<SetupVersionDto>(native.Error, native.Message!);
        // The new file must come from the same car folder, compared case-sensitively.
        if (!string.Equals(native.Value!.CarId, setup.CarId, StringComparison.Ordinal))
            return Fail<SetupVersionDto>(SetupLibraryError.EmptySource, Loc.T("setups.pista.sameCar"));
        var connector = _registry.Get(setup.SimulatorId);
        // The file is read again through the connector, using the native name from the
        // identification.
        var snapshot = connector.ReadSetup(_paths.GetRoot(setup.SimulatorId), setup.CarId, string.Empty, native.Value.NativeName);
        if (snapshot is null) return Fail<SetupVersionDto>(SetupLibraryError.EmptySource, Loc.T("setups.readFailed"));
        // SaveVersion applies the Pista exact-parse check and the unchanged-hash check. The file's
        // native name becomes the version name.
        return SaveVersion(setupId, snapshot, snapshot.RawText, native.Value.NativeName, note, api);
    }

    private SetupLibraryResult<bool> ApplyPistaCopy(SetupSummaryDto setup, SetupVersionDto version, string root)
    {
        // The copy name is "SeldeVel_", then the setup id as 32 hex digits, then "_v" and the
        // version sequence. Each version of each setup therefore gets its own file, for example a
        // name ending "_v3".
        var name = $"SeldeVel_{setup.Id:N}_v{version.Sequence}";
        try
        {
            var connector = _registry.Get(setup.SimulatorId);
            var existing = connector.ReadSetup(root, setup.CarId, string.Empty, name);
            // If a file with that name already holds identical content, the write is skipped and
            // the same success message is returned.
            if (existing is not null && SetupContentHasher.Compute(existing, existing.RawText) == version.ContentHash)
            {
                return new SetupLibraryResult<bool>
                {
                    Ok = true,
                    Value = true,
                    Message = Loc.T("setups.pista.copied", $"{name}.json", setup.CarId)
                };
            }
            // Otherwise the version is written under the generated name in the car's folder.
            connector.WriteSetup(root, setup.CarId, string.Empty, name, version.Snapshot, version.RawText);
            return new SetupLibraryResult<bool>
            {
                Ok = true,
                Value = true,
                Message = Loc.T("setups.pista.copied", $"{name}.json", setup.CarId)
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Fail<bool>(SetupLibraryError.WriteFailed, Loc.T("setups.writeFailed", exception.Message));
        }
    }
}
