/*
 * Deletes a session's local footprint in resumable stages once its deletion operation allows it.
 * PurgeAsync first checks the operation phase, the remote receipt, the maintenance lock and the
 * ownership blockers. On the first run it captures a manifest of ordered steps into
 * SessionDeletionSteps inside one transaction: queue JSON files, lap files, capture-segment trees,
 * directories deepest-first, sidecars, database rows and external participants. Each run then
 * executes only the steps still "pending" and stores a done, retained or pending result for each.
 * Any pending result leaves the operation in Purging and returns Retry; otherwise the operation is
 * marked Complete and the retained steps are reported as residue.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using System.Data;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// All progress lives in SQLite rows rather than in this object, so an interrupted purge resumes by
/// calling PurgeAsync again with the same scope and session.
/// </summary>
public sealed class SessionLocalPurger
{
    private readonly SessionLifecycleStore _store;
    /// <summary>
    /// Each participant's Name becomes the Target of an "external" step and is matched by exact
    /// name when that step runs.
    /// </summary>
    private readonly IReadOnlyList<ISessionPurgeParticipant> _participants;
    /// <summary>
    /// Checked against the step count before a directory is walked; past this count, further
    /// directories are recorded as retained instead of enumerated. Files inside a directory that is
    /// already being walked can still push the count higher.
    /// </summary>
    private const int MaxEntries = 50_000;

    /// <summary>
    /// A null participants argument yields an empty list, so captured manifests then contain no
    /// "external" steps.
    /// </summary>
    public SessionLocalPurger(SessionLifecycleStore store, IEnumerable<ISessionPurgeParticipant>? participants = null)
    { _store = store ?? throw new ArgumentNullException(nameof(store)); _participants = participants?.ToList() ?? new List<ISessionPurgeParticipant>(); }
    private string Root => _store.Root;
    private string LapsDir => Path.Combine(Root, "laps");
    private string PendingDir => Path.Combine(Root, "pending-sessions");

    /// <summary>
    /// nowUtc lets callers fix every timestamp written during one run; otherwise the current UTC
    /// time is used for all of them.
    /// </summary>
    public async Task<SessionPurgeResult> PurgeAsync(SessionOwnerScope scope, Guid sessionId, DateTimeOffset? nowUtc=null, CancellationToken cancellationToken=default)
    {
        DateTimeOffset now = nowUtc ?? DateTimeOffset.UtcNow;
        await using SqliteConnection connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Without an operation row nothing has asked for deletion, so nothing is touched.
        SessionDeletionOperation? operation = await SessionLifecycleStore.ReadOperationAsync(connection, scope, sessionId).ConfigureAwait(false);
        if (operation is null) return SessionPurgeResult.Of(PurgeStatus.NotReady, "no-operation");
        // A completed operation is not re-run; only its residue is re-read and returned.
        if (operation.Phase == DeletionPhase.Complete)
            return new SessionPurgeResult(PurgeStatus.Complete, null, await ResidueAsync(connection, scope, sessionId).ConfigureAwait(false));
        // Local data is kept until the remote side is past the Intent and RemoteInFlight phases.
        if (operation.Phase is DeletionPhase.Intent or DeletionPhase.RemoteInFlight) return SessionPurgeResult.Of(PurgeStatus.NotReady, "remote-not-confirmed");
        // When the remote side is required, a stored receipt must also exist before any local
        // deletion.
        if (operation.RemoteRequired && await SessionLifecycleStore.ReadReceiptAsync(connection, scope, sessionId).ConfigureAwait(false)==null)
            return SessionPurgeResult.Of(PurgeStatus.NotReady, "receipt-missing");

        using IDisposable? maintenance = _store.TryAcquireMaintenance(sessionId);
        // A null handle means the session is held elsewhere. The using declaration keeps the lock
        // until the method returns, so it covers every step below.
        if (maintenance is null) return SessionPurgeResult.Of(PurgeStatus.Waiting, "session-in-use");
        string? blocker = await BlockerAsync(connection, scope, sessionId, now).ConfigureAwait(false);
        if (blocker is not null)
        {
            // The blocker text is stored on the operation while its phase and last result stay
            // unchanged, so callers can see why purging is waiting.
            await SessionLifecycleStore.SetOperationStateAsync(connection, scope, sessionId, operation.Phase, blocker, operation.LastResult, operation.LastError, now).ConfigureAwait(false);
            return SessionPurgeResult.Of(PurgeStatus.Waiting, blocker);
        }
        // The manifest is captured only once. Later runs replay the stored steps instead of
        // rescanning the disk, so each run works on the same target list.
        if (!await ManifestExistsAsync(connection, scope, sessionId).ConfigureAwait(false))
        {
            await CaptureManifestAsync(connection, scope, sessionId, now).ConfigureAwait(false);
        }
        else
        {
            string? existingRoot = await connection.ExecuteScalarAsync<string>("SELECT RootPath FROM SessionDeletionManifests WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;", SessionLifecycleStore.Key(scope, sessionId)).ConfigureAwait(false);
            // Step targets are relative and resolved against the current Root. A manifest captured
            // under a different root is therefore not replayed here.
            if (existingRoot is null || !SessionLocalPathGuard.SamePath(existingRoot, Root))
            {
                await SessionLifecycleStore.SetOperationStateAsync(connection, scope, sessionId, DeletionPhase.Purging, "manifest-root-mismatch", operation.LastResult, operation.LastError, now).ConfigureAwait(false);
                return SessionPurgeResult.Of(PurgeStatus.Waiting, "manifest-root-mismatch");
            }
        }
        // Live references are recomputed on each run, because another session or a competition
        // table may have begun referencing a file since capture.
        IReadOnlyDictionary<string,string> live = await LiveReferencesAsync(connection, sessionId).ConfigureAwait(false);
        bool waiting = false;
        foreach (Step step in await LoadStepsAsync(connection, scope, sessionId).ConfigureAwait(false))
        {
            // Done and retained are final states; only pending steps are attempted again.
            if (step.Status != "pending") continue;
            cancellationToken.ThrowIfCancellationRequested();
            (string Status, string? Detail) result = step.Kind switch { "pending-json" or "file" or "sidecar" => await ExecuteFileAsync(step, scope, sessionId, live).ConfigureAwait(false), "dir" => waiting ? ("pending","waiting-for-files") : ExecuteDirectory(step, sessionId), "rows" => await ExecuteRowsAsync(connection, scope, sessionId).ConfigureAwait(false), "external" => await ExecuteParticipantAsync(step, scope, sessionId, cancellationToken).ConfigureAwait(false), _ => ("retained", "unknown-step-kind") };
            // Each result is written before the next step, so progress survives cancellation or a
            // crash partway through.
            await UpdateStepAsync(connection, scope, sessionId, step, result.Status, result.Detail, now).ConfigureAwait(false);
            // One pending step marks the whole run as waiting. Later steps still run, but any dir
            // steps among them are deferred.
            if (result.Status == "pending") waiting = true;
        }
        if (waiting)
        {
            await SessionLifecycleStore.SetOperationStateAsync(connection, scope, sessionId, DeletionPhase.Purging, null, "purge-retry", "a local file or step is busy; retrying", now).ConfigureAwait(false);
            return new SessionPurgeResult(PurgeStatus.Retry, "busy", await ResidueAsync(connection, scope, sessionId).ConfigureAwait(false));
        }
        // Completion does not require every step to be done; retained steps stay as residue and
        // are returned to the caller.
        await SessionLifecycleStore.SetOperationStateAsync(connection, scope, sessionId, DeletionPhase.Complete, null, "complete", null, now).ConfigureAwait(false);
        return new SessionPurgeResult(PurgeStatus.Complete, null, await ResidueAsync(connection, scope, sessionId).ConfigureAwait(false));
    }

    public async Task<int> PurgeAllPendingAsync(DateTimeOffset? nowUtc=null, CancellationToken cancellationToken=default)
    {
        // At most 50 operations are taken per call. Only Complete results are counted; exceptions
        // from any purge propagate and end the loop.
        int completed=0; foreach(SessionDeletionOperation op in await _store.ListPurgeWorkAsync(50, cancellationToken).ConfigureAwait(false)) if((await PurgeAsync(op.Scope,op.SessionId,nowUtc,cancellationToken).ConfigureAwait(false)).Status==PurgeStatus.Complete) completed++;
        return completed;
    }
    public async Task<IReadOnlyList<PurgeResidue>> GetResidueAsync(SessionOwnerScope scope, Guid sessionId, CancellationToken cancellationToken=default)
    { await using SqliteConnection connection=await _store.OpenAsync(cancellationToken).ConfigureAwait(false); return await ResidueAsync(connection,scope,sessionId).ConfigureAwait(false); }

    /// <summary>
    /// Returns null when this scope has no ownership row, which leaves nothing to block. Example:
    /// rows (A,x,Closed) and (B,y,Closed) with scope (A,x) give "shared-session-id". An Open row
    /// from any owner gives "capture-open" first.
    /// </summary>
    private async Task<string?> BlockerAsync(SqliteConnection connection, SessionOwnerScope scope, Guid sessionId, DateTimeOffset now)
    {
        List<(string Origin,string Account,string State)> owners=(await connection.QueryAsync<(string,string,string)>("SELECT ServiceOrigin, AccountId, CaptureState FROM SessionOwnership WHERE SessionId=@Session;", new{Session=SessionLifecycleStore.Id(sessionId)}).ConfigureAwait(false)).ToList();
        string origin=scope.ServiceOrigin, account=SessionLifecycleStore.Id(scope.AccountId);
        if(!owners.Any(o=>o.Origin==origin&&o.Account==account)) return null;
        if(owners.Any(o=>o.State=="Open")) return "capture-open";
        if(owners.Any(o=>o.Origin!=origin||o.Account!=account)) return "shared-session-id";
        return null;
    }
    /// <summary>
    /// The lap, checkpoint and session tables may be absent, so every query against them is guarded
    /// by this check.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection,string name)=>await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@Name;",new{Name=name}).ConfigureAwait(false)>0;
    private static async Task<bool> ManifestExistsAsync(SqliteConnection connection,SessionOwnerScope scope,Guid sessionId)=>await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM SessionDeletionManifests WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;",SessionLifecycleStore.Key(scope,sessionId)).ConfigureAwait(false)>0;
    /// <summary>
    /// Example: Root "C:\data" and full "C:\data\laps\ab\f.parquet" give "laps/ab/f.parquet", the
    /// form stored as step targets.
    /// </summary>
    private string Rel(string full)=>Path.GetRelativePath(Root,full).Replace('\\','/');
    private async Task<Dictionary<string,string>> LiveReferencesAsync(SqliteConnection connection,Guid sessionId)
    {
        // Keys are full paths, compared case-insensitively on Windows to match that file system.
        var live=new Dictionary<string,string>(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);
        void Add(string? stored,string reason)
        {
            if(string.IsNullOrWhiteSpace(stored)) return;
            // Relative stored paths are resolved under the laps directory. Paths that fail to
            // normalise are skipped, not reported.
            try { string full=Path.GetFullPath(Path.IsPathRooted(stored)?stored:Path.Combine(LapsDir,stored.Replace('/',Path.DirectorySeparatorChar))); live.TryAdd(full,reason); }
            catch(Exception ex) when(ex is ArgumentException or NotSupportedException or PathTooLongException) {}
        }
        // Finds rows of other sessions whose path contains this session's folder name. The "N"
        // Guid form is lowercase hex, so it is matched against lower(ParquetPath).
        if(await TableExistsAsync(connection,"LapFrames").ConfigureAwait(false)) foreach(string s in await connection.QueryAsync<string>("SELECT ParquetPath FROM LapFrames WHERE SessionId<>@Session COLLATE NOCASE AND instr(lower(ParquetPath), @Folder)>0;",new{Session=SessionLifecycleStore.Id(sessionId),Folder=sessionId.ToString("N")}).ConfigureAwait(false)) Add(s,"shared-reference");
        // Every competition file and commit-intent path is protected, whatever session it belongs
        // to.
        if(await TableExistsAsync(connection,"CompetitiveLapFiles").ConfigureAwait(false)) foreach(string s in await connection.QueryAsync<string>("SELECT RelativePath FROM CompetitiveLapFiles;").ConfigureAwait(false)) Add(s,"competition-reference");
        if(await TableExistsAsync(connection,"LapCommitIntents").ConfigureAwait(false)) foreach((string t,string f) in await connection.QueryAsync<(string,string)>("SELECT TemporaryRelativePath AS Temporary, FinalRelativePath AS Final FROM LapCommitIntents;").ConfigureAwait(false)) { Add(t,"competition-reference"); Add(f,"competition-reference"); }
        return live;
    }
    /// <summary>
    /// Builds all entries in memory first, then writes them in one transaction. If the scope has no
    /// ownership row, no steps are recorded, and a later run completes without deleting anything.
    /// </summary>
    private async Task CaptureManifestAsync(SqliteConnection connection,SessionOwnerScope scope,Guid sessionId,DateTimeOffset now)
    {
        string folder=sessionId.ToString("N"), laps=Path.Combine(LapsDir,folder), capture=Path.Combine(Root,"capture-segments",folder);
        var entries=new List<(string,string,string,string?)>();
        var comparer=OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal;
        var seen=new HashSet<string>(comparer);
        IReadOnlyDictionary<string,string> live=await LiveReferencesAsync(connection,sessionId).ConfigureAwait(false);
        if(await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM SessionOwnership WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;",SessionLifecycleStore.Key(scope,sessionId)).ConfigureAwait(false)>0)
        {
            // Checks four candidates: the .json and .json.tmp names in both the pending queue and
            // its failed subfolder.
            foreach(string queue in new[]{PendingDir,Path.Combine(PendingDir,"failed")}) foreach(string name in new[]{folder+".json",folder+".json.tmp"})
            {
                string candidate=Path.Combine(queue,name);
                // A name the path guard rejects is recorded as retained along with its denial. The
                // seen set keeps a file that resolves twice from being listed twice.
                if(File.Exists(candidate)) { if(!SessionLocalPathGuard.TryResolveExclusive(Root,queue,PendingDir,name,out string full,out string denial)) entries.Add(("pending-json",Rel(candidate),"retained",denial)); else if(seen.Add(full)) entries.Add(("pending-json",Rel(full),"pending",null)); }
            }
            if(await TableExistsAsync(connection,"LapFrames").ConfigureAwait(false)) foreach(string stored in await connection.QueryAsync<string>("SELECT ParquetPath FROM LapFrames WHERE SessionId=@Session AND ParquetPath IS NOT NULL AND ParquetPath<>'';",new{Session=SessionLifecycleStore.Id(sessionId)}).ConfigureAwait(false))
            {
                // An unresolvable path is keyed with a "stored:" prefix so it cannot collide with
                // the full paths held in the same seen set.
                if(!SessionLocalPathGuard.TryResolveExclusive(Root,LapsDir,laps,stored,out string full,out string denial)) { if(seen.Add("stored:"+stored)) entries.Add(("file",stored.Replace('\\','/'),"retained",denial)); continue; }
                if(seen.Add(full)) entries.Add(("file",Rel(full),live.TryGetValue(full,out string? reason)?"retained":"pending",reason));
            }
            // Both trees are walked with a shared seen set, so lap files already listed from
            // LapFrames are not added again.
            var directories=new List<string>(); EnumerateOwned(laps,laps,entries,directories,seen,live,0); EnumerateOwned(capture,capture,entries,directories,seen,live,0);
            // Sorting by length puts deeper paths first; for example "laps/x/a/b" runs before
            // "laps/x/a", so children are emptied before their parents.
            foreach(string dir in directories.OrderByDescending(d=>d.Length)) entries.Add(("dir",Rel(dir),"pending",null));
            foreach(string sidecar in Sidecars(scope,sessionId)) entries.Add(("sidecar",sidecar,"pending",null));
            // The rows step comes after all file and directory steps, so the database rows are
            // removed only after the files are handled.
            entries.Add(("rows","telemetry.db","pending",null));
            foreach(ISessionPurgeParticipant p in _participants) entries.Add(("external",p.Name,"pending",null));
        }
        // BEGIN IMMEDIATE takes the write lock up front, so the manifest row and its steps are
        // written together.
        await connection.ExecuteAsync("BEGIN IMMEDIATE;").ConfigureAwait(false);
        try
        {
            SessionLifecycleStore.Key(scope,sessionId);
            await connection.ExecuteAsync("INSERT OR IGNORE INTO SessionDeletionManifests(ServiceOrigin, AccountId, SessionId, RootPath, CapturedAtUtc) VALUES(@Origin, @Account, @Session, @Root, @Now);",new{Origin=scope.ServiceOrigin,Account=SessionLifecycleStore.Id(scope.AccountId),Session=SessionLifecycleStore.Id(sessionId),Root=Root,Now=SessionLifecycleStore.Utc(now)}).ConfigureAwait(false);
            // Ord follows entry order, and LoadStepsAsync reads steps back in Ord order, so this
            // order is the execution order.
            long ordinal=0;
            foreach((string kind,string target,string status,string? detail) in entries)
                await connection.ExecuteAsync("""
                    INSERT OR IGNORE INTO SessionDeletionSteps(ServiceOrigin, AccountId, SessionId, Ord, Kind, Target, Status, Detail, UpdatedAtUtc) VALUES(@Origin, @Account, @Session, @Ord, @Kind, @Target, @Status, @Detail, @Now);
                    """,new{Origin=scope.ServiceOrigin,Account=SessionLifecycleStore.Id(scope.AccountId),Session=SessionLifecycleStore.Id(sessionId),Ord=ordinal++,Kind=kind,Target=target,Status=status,Detail=detail,Now=SessionLifecycleStore.Utc(now)}).ConfigureAwait(false);
            // The operation enters Purging within the same transaction, so a captured manifest and
            // its phase change commit together.
            await SessionLifecycleStore.SetOperationStateAsync(connection,scope,sessionId,DeletionPhase.Purging,null,"manifest-captured",null,now).ConfigureAwait(false);
            await connection.ExecuteAsync("COMMIT;").ConfigureAwait(false);
        }
        catch (Exception error)
        {
            try
            {
                // Rollback failures are swallowed so that the original error is the one rethrown.
                await connection.ExecuteAsync("ROLLBACK;").ConfigureAwait(false);
            }
            catch
            {
            }

            // Rethrows the original exception with its stack trace kept.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
    /// <summary>
    /// Returns true only if the first property named like ClientSessionId (ignoring case) parses to
    /// this Guid. A non-object root or a non-string value throws InvalidOperationException and
    /// yields false; read errors propagate to the caller.
    /// </summary>
    private static bool PendingFileNamesSession(string path, Guid sessionId)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Name.Equals(nameof(SeldeVel.Shared.DTOs.CreateSessionRequest.ClientSessionId), StringComparison.OrdinalIgnoreCase))
                    return Guid.TryParse(property.Value.GetString(), out Guid value) && value == sessionId;
            return false;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Recurses through a session folder and records files as pending or retained. Directories are
    /// added before their contents, so parents precede children in dirs.
    /// </summary>
    private void EnumerateOwned(string directory,string exclusive,List<(string,string,string,string?)> steps,List<string> dirs,HashSet<string> seen,IReadOnlyDictionary<string,string> live,int depth)
    {
        if(!Directory.Exists(directory)) return;
        // If the guard finds a reparse point between Root and this directory, the whole subtree is
        // recorded as retained and is not walked.
        if(SessionLocalPathGuard.HasReparsePointBelow(Root,directory)) { steps.Add(("dir",Rel(directory),"retained","reparse-point")); return; }
        // Depth counts from the session folder at 0, so at most nine nested levels are walked.
        if(depth>8||steps.Count>MaxEntries) { steps.Add(("dir",Rel(directory),"retained","too-deep-or-too-many-entries")); return; }
        dirs.Add(directory);
        foreach(FileSystemInfo info in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            // Links are recorded as retained and never followed, so nothing outside the session
            // folder is enumerated through them.
            if((info.Attributes&FileAttributes.ReparsePoint)!=0 || info.LinkTarget!=null) { steps.Add((info is DirectoryInfo?"dir":"file",Rel(info.FullName),"retained","reparse-point")); continue; }
            if(info is DirectoryInfo d) EnumerateOwned(d.FullName,exclusive,steps,dirs,seen,live,depth+1);
            else if(seen.Add(info.FullName)) { bool retained=live.TryGetValue(info.FullName,out string? reason); steps.Add(("file",Rel(info.FullName),retained?"retained":"pending",retained?reason:null)); }
        }
    }
    private static async Task<List<Step>> LoadStepsAsync(SqliteConnection connection,SessionOwnerScope scope,Guid sessionId)=>(await connection.QueryAsync<StepRow>("SELECT Ord, Kind, Target, Status, Detail, Attempts FROM SessionDeletionSteps WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session ORDER BY Ord;",SessionLifecycleStore.Key(scope,sessionId)).ConfigureAwait(false)).Select(r=>new Step(r.Ord,r.Kind,r.Target,r.Status,r.Detail,r.Attempts)).ToList();
    /// <summary>
    /// Attempts grows only on a pending result; for example, a step with 2 attempts that is busy
    /// again becomes 3. Done and retained leave the count unchanged.
    /// </summary>
    private static async Task UpdateStepAsync(SqliteConnection connection,SessionOwnerScope scope,Guid sessionId,Step step,string status,string? detail,DateTimeOffset now)
        => await connection.ExecuteAsync("""
            UPDATE SessionDeletionSteps SET Status=@Status, Detail=@Detail, Attempts=Attempts+@Inc, UpdatedAtUtc=@Now
            WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session AND Ord=@Ord;
            """,new{Status=status,Detail=detail,Inc=status=="pending"?1:0,Now=SessionLifecycleStore.Utc(now),Origin=scope.ServiceOrigin,Account=SessionLifecycleStore.Id(scope.AccountId),Session=SessionLifecycleStore.Id(sessionId),step.Ord}).ConfigureAwait(false);
    /// <summary>
    /// Picks the allowed root for the target: the pending queue for queue files, the capture folder
    /// for "capture-segments/" targets, and the session's laps folder otherwise.
    /// </summary>
    private bool TryResolveStepPath(Step step,Guid sessionId,out string full,out string reason)
    {
        string folder=sessionId.ToString("N");
        string roleRoot=step.Kind=="pending-json"?PendingDir:step.Target.StartsWith("capture-segments/",StringComparison.Ordinal)?Path.Combine(Root,"capture-segments",folder):Path.Combine(LapsDir,folder);
        // A dir step that names the role root itself resolves directly to that root, and is
        // refused if the guard reports a reparse point.
        if(step.Kind=="dir"&&string.Equals(step.Target,Rel(roleRoot),StringComparison.OrdinalIgnoreCase)) { full=roleRoot; reason="reparse-point"; return !SessionLocalPathGuard.HasReparsePointBelow(Root,full); }
        // Queue targets must be one of the four names captured, even though they were stored by
        // this class.
        if(step.Kind=="pending-json"&&step.Target!="pending-sessions/"+folder+".json"&&step.Target!="pending-sessions/failed/"+folder+".json"&&step.Target!="pending-sessions/"+folder+".json.tmp"&&step.Target!="pending-sessions/failed/"+folder+".json.tmp") { full=""; reason="unexpected-queue-path"; return false; }
        return SessionLocalPathGuard.TryResolveExclusive(Root,Root,roleRoot,step.Target,out full,out reason);
    }
    /// <summary>
    /// No-login scopes have no sidecars. The same list both creates the steps and validates them at
    /// execution, so a target must match exactly.
    /// </summary>
    private static IEnumerable<string> Sidecars(SessionOwnerScope scope,Guid sessionId) { if(scope.IsNoLogin) yield break; yield return $"setups/session-associations/pista/{scope.AccountId:N}/{sessionId:N}.json"; yield return $"session-phase/pista/{scope.AccountId:N}/{sessionId:N}.json"; }
    private Task<(string Status,string? Detail)> ExecuteFileAsync(Step step,SessionOwnerScope scope,Guid sessionId,IReadOnlyDictionary<string,string> live)
    {
        string full;
        // Sidecar targets bypass TryResolveStepPath and are checked only against the expected
        // names and for reparse points.
        if(step.Kind=="sidecar") { if(!Sidecars(scope,sessionId).Contains(step.Target)) return Task.FromResult<(string,string?)>(("retained","unexpected-sidecar")); full=Path.Combine(Root,step.Target); if(SessionLocalPathGuard.HasReparsePointBelow(Root,full)) return Task.FromResult<(string,string?)>(("retained","reparse-point")); }
        else if(!TryResolveStepPath(step,sessionId,out full,out string denial)) return Task.FromResult<(string,string?)>(("retained",denial));
        // The live set from this run overrides the manifest, so a file that became referenced
        // after capture is retained.
        if(live.TryGetValue(full,out string? liveReason)) return Task.FromResult<(string,string?)>(("retained",liveReason));
        // A queue file is deleted only after its contents confirm the session id. Busy or locked
        // files return pending and are retried on the next run.
        try { if(!File.Exists(full)) return Task.FromResult<(string,string?)>(("done","already-absent")); if(step.Kind=="pending-json"&&!PendingFileNamesSession(full,sessionId)) return Task.FromResult<(string,string?)>(("retained","pending-identity-unverified")); File.Delete(full); return Task.FromResult<(string,string?)>(("done",null)); }
        catch(FileNotFoundException) { return Task.FromResult<(string,string?)>(("done","already-absent")); }
        catch(DirectoryNotFoundException) { return Task.FromResult<(string,string?)>(("done","already-absent")); }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { return Task.FromResult<(string,string?)>(("pending","busy: "+ex.GetType().Name)); }
    }
    /// <summary>
    /// A directory that still holds entries, such as a retained file, becomes retained as well, and
    /// since retained is final it stays.
    /// </summary>
    private (string Status,string? Detail) ExecuteDirectory(Step step,Guid sessionId)
    {
        if(!TryResolveStepPath(step,sessionId,out string full,out string denial)) return ("retained",denial);
        try { if(!Directory.Exists(full)) return ("done","already-absent"); if(Directory.EnumerateFileSystemEntries(full).Any()) return ("retained","not-empty"); Directory.Delete(full,false); return ("done",null); }
        catch(DirectoryNotFoundException) { return ("done","already-absent"); }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { return ("pending","busy: "+ex.GetType().Name); }
    }
    /// <summary>
    /// All row deletions and the ownership update commit together. A SqliteException rolls back and
    /// returns pending with its error code; other exceptions propagate.
    /// </summary>
    private async Task<(string,string?)> ExecuteRowsAsync(SqliteConnection connection,SessionOwnerScope scope,Guid sessionId)
    {
        await connection.ExecuteAsync("BEGIN IMMEDIATE;").ConfigureAwait(false);
        try
        {
            var p=new{Session=SessionLifecycleStore.Id(sessionId)};
            if(await TableExistsAsync(connection,"LapFrames").ConfigureAwait(false)) await connection.ExecuteAsync("DELETE FROM LapFrames WHERE SessionId=@Session;",p).ConfigureAwait(false);
            if(await TableExistsAsync(connection,"PistaSessionCheckpoints").ConfigureAwait(false)) await connection.ExecuteAsync("DELETE FROM PistaSessionCheckpoints WHERE SessionId=@Session;",p).ConfigureAwait(false);
            if(await TableExistsAsync(connection,"Sessions").ConfigureAwait(false)) await connection.ExecuteAsync("DELETE FROM Sessions WHERE SessionId=@Session;",p).ConfigureAwait(false);
            // The ownership row is kept with state 'Deleted' rather than removed.
            await connection.ExecuteAsync("UPDATE SessionOwnership SET CaptureState='Deleted' WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session;",new{Origin=scope.ServiceOrigin,Account=SessionLifecycleStore.Id(scope.AccountId),Session=SessionLifecycleStore.Id(sessionId)}).ConfigureAwait(false);
            await connection.ExecuteAsync("COMMIT;").ConfigureAwait(false); return ("done",null);
        }
        catch(SqliteException ex) { try{ await connection.ExecuteAsync("ROLLBACK;").ConfigureAwait(false);}catch{} return ("pending","sqlite: "+ex.SqliteErrorCode.ToString()); }
    }
    private async Task<(string,string?)> ExecuteParticipantAsync(Step step,SessionOwnerScope scope,Guid sessionId,CancellationToken cancellationToken)
    {
        // A participant missing from this instance makes the step retained, and it is not retried.
        ISessionPurgeParticipant? participant=_participants.FirstOrDefault(p=>p.Name==step.Target);
        if(participant is null) return ("retained","participant-not-registered");
        try { await participant.PurgeAsync(scope,sessionId,cancellationToken).ConfigureAwait(false); return ("done",null); }
        catch(Exception ex) when(ex is not OperationCanceledException) { return ("pending","participant-failed: "+ex.GetType().Name); }
    }
    /// <summary>
    /// Lists only retained steps in execution order; a missing detail is reported as "retained".
    /// </summary>
    private static async Task<IReadOnlyList<PurgeResidue>> ResidueAsync(SqliteConnection connection,SessionOwnerScope scope,Guid sessionId)
        => (await connection.QueryAsync<StepRow>("SELECT Ord, Kind, Target, Status, Detail, Attempts FROM SessionDeletionSteps WHERE ServiceOrigin=@Origin AND AccountId=@Account AND SessionId=@Session AND Status='retained' ORDER BY Ord;",SessionLifecycleStore.Key(scope,sessionId)).ConfigureAwait(false)).Select(r=>new PurgeResidue(r.Kind,r.Target,r.Detail??"retained")).ToList();
    private sealed record Step(long Ord,string Kind,string Target,string Status,string? Detail,long Attempts);
    /// <summary>
    /// A mutable row type that Dapper fills from the query columns before conversion into Step.
    /// </summary>
    private sealed class StepRow{public long Ord{get;set;}public string Kind{get;set;}="";public string Target{get;set;}="";public string Status{get;set;}="";public string? Detail{get;set;}public long Attempts{get;set;}}
}
