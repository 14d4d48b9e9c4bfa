/*
 * Keeps the automatic session cleanup state for one scope in step with a local store and a remote
 * API. RefreshAsync is the entry point: it realigns the scope, reloads stored state, reads
 * capabilities and reconciles deletions, then either only syncs favorites or runs the policy,
 * favorites and batch phases in that order. Every state write goes through ChangeAsync, which
 * persists through the store and adopts the result only while the scope is unchanged. A per-scope
 * cancellation source stops work when the scope changes, and a single-permit gate lets one refresh
 * run at a time, with a flag that queues one more run.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using SeldeVel.Shared.DTOs;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace SeldeVel.Client.Services.Cleanup;

/// <summary>Runs the scoped, idempotent automatic cleanup lifecycle.</summary>
public sealed partial class SessionCleanupController : ObservableObject
{
    /// <summary>
    /// Collaborators from the constructor; _currentScope is called on every check so the live scope
    /// can be compared with _scope.
    /// </summary>
    private ISessionCleanupApi _api;
    private ISessionCleanupStore _store;
    private DiaryDeletionService _deletions;
    private Func<CleanupScope?> _currentScope;
    private ICleanupPresenter _presenter;
    private InstallCohort _cohort;
    /// <summary>
    /// Scope that _state belongs to; ResetScope copies it from _currentScope, so it can be null.
    /// </summary>
    private CleanupScope? _scope;
    /// <summary>
    /// Cancelled, disposed and replaced by ResetScope, so in-flight work for the old scope stops.
    /// </summary>
    private CancellationTokenSource _lifetime;
    /// <summary>
    /// RefreshAsync takes this with a zero timeout, so a second caller never waits on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CleanupScopeState _state = new();
    /// <summary>
    /// Set once the policy choice has been handled, so it is offered at most once until ResetScope
    /// clears it.
    /// </summary>
    private bool _asked;
    private bool _unavailable;
    private bool _localSaveFailed;
    /// <summary>
    /// Set by a refresh that found the gate busy; the running refresh starts another one after
    /// releasing the gate.
    /// </summary>
    private bool _rerun;
    /// <summary>
    /// Set when the policy becomes enabled, so batch preparation skips the one-day wait.
    /// </summary>
    private bool _forcePrepare;
    /// <summary>
    /// Replaced with a new set on every change rather than modified in place.
    /// </summary>
    private IReadOnlySet<Guid> _pendingDeletes = new HashSet<Guid>();
    /// <summary>
    /// When supplied, each refresh replaces _pendingDeletes with its result.
    /// </summary>
    private readonly Func<CleanupScope, CancellationToken, Task<IReadOnlySet<Guid>>>? _readPendingDeletes;

    public SessionCleanupController(ISessionCleanupApi api, ISessionCleanupStore store, DiaryDeletionService deletions, Func<CleanupScope?> currentScope, ICleanupPresenter presenter, InstallCohort cohort, Func<CleanupScope, CancellationToken, Task<IReadOnlySet<Guid>>>? readPendingDeletes = null) { _api = api; _store = store; _deletions = deletions; _currentScope = currentScope; _presenter = presenter; _cohort = cohort; _readPendingDeletes = readPendingDeletes; _lifetime = new(); }
    public bool PendingDeletion(Guid id) => _pendingDeletes.Contains(id);
    public event Action? Updated;
    internal long ConfirmedFavoritesVersion { get; private set; }
    /// <summary>
    /// Priority order: save failure, then unsynced choice, then unavailable, then the confirmed
    /// state; any other state value shows the pending-choice text.
    /// </summary>
    private string PolicyStatus => Localization.Loc.T(
        _localSaveFailed ? "cleanup.saveFailed"
        : _state.PendingPolicy is not null ? "cleanup.pendingSync"
        : _unavailable ? "cleanup.unavailable" : _state.PolicyState == "enabled" ? "cleanup.enabled"
        : _state.PolicyState == "disabled" ? "cleanup.disabled" : "cleanup.pendingChoice");
    /// <summary>
    /// With three pending deletions the label is the status text, a dot, then the localized count.
    /// </summary>
    public string PolicyLabel => _pendingDeletes.Count == 0 ? PolicyStatus : $"{PolicyStatus} · {Localization.Loc.T("cleanup.pendingCount", _pendingDeletes.Count)}";
    /// <summary>
    /// A pending choice outranks the confirmed one, so the UI shows the pick before the server
    /// accepts it.
    /// </summary>
    private string? ShownChoice => _state.PendingPolicy?.State ?? _state.PolicyState;
    /// <summary>True when the pending or confirmed choice is enabled.</summary>
    public bool EnabledSelected => ShownChoice == "enabled";
    public bool DisabledSelected => ShownChoice == "disabled";
    /// <summary>True while the choice still needs the user or the sync.</summary>
    public bool NeedsAttention => _localSaveFailed || _state.PendingPolicy is not null || _unavailable;
    /// <summary>True while the sidebar shows text lines under the header.</summary>
    public bool ShowPolicyDetail => NeedsAttention || _pendingDeletes.Count > 0 || (!EnabledSelected && !DisabledSelected);
    /// <summary>
    /// Hidden as soon as either the pending or the confirmed state is enabled.
    /// </summary>
    public bool ShowEnableHint => CanEdit && _state.PendingPolicy?.State != "enabled" && _state.PolicyState != "enabled";
    /// <summary>
    /// False after a scope switch until ResetScope adopts the new scope.
    /// </summary>
    public bool CanEdit => _scope is not null && _currentScope() == _scope;

    public bool IsFavorite(Guid id)
    {
        // A stale scope reports no favorites rather than another scope's data.
        if (_currentScope() != _scope) return false;
        // The latest journal entry wins: entries true then false give false, whatever the
        // confirmed set says.
        var entry = _state.Journal.LastOrDefault(j => j.SessionId == id);
        return entry?.Favorite ?? _state.ConfirmedFavorites.Contains(id);
    }

    public void MarkDeletionComplete(Guid id)
    {
        // Unknown ids return early, so no notification fires.
        if (!_pendingDeletes.Contains(id)) return;
        _pendingDeletes = _pendingDeletes.Where(x => x != id).ToHashSet();
        Notify();
    }
    public void MarkDeletionPending(Guid id)
    {
        // ToHashSet drops the duplicate if the id is already pending.
        _pendingDeletes = _pendingDeletes.Append(id).ToHashSet();
        Notify();
    }
    /// <summary>
    /// True for any unsynced journal entry, whether it sets or clears the favorite.
    /// </summary>
    public bool HasPendingFavorite(Guid id) => _state.Journal.Any(x => x.SessionId == id);
    public CleanupScope? Current => _currentScope();
    /// <summary>
    /// Raises every derived property at once, since each reads the same shared fields.
    /// </summary>
    private void Notify() { OnPropertyChanged(nameof(PolicyLabel)); OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(ShowEnableHint)); OnPropertyChanged(nameof(EnabledSelected)); OnPropertyChanged(nameof(DisabledSelected)); OnPropertyChanged(nameof(NeedsAttention)); OnPropertyChanged(nameof(ShowPolicyDetail)); Updated?.Invoke(); }

    /// <summary>Aligns scope and state with the current user synchronously.</summary>
    public void ResetScope()
    {
        var current = _currentScope();
        // Same scope is a no-op, so repeated calls keep the loaded state and flags.
        if (current == _scope) return;
        _lifetime.Cancel(); _lifetime.Dispose(); _lifetime = new();
        // Memory is cleared only; the next refresh reloads the new scope from the store.
        _scope = current; _pendingDeletes = new HashSet<Guid>(); _state = new();
        _asked = false; _forcePrepare = false; _unavailable = false; _localSaveFailed = false;
        Notify();
    }

    /// <summary>Runs an idempotent local-first refresh for the current user.</summary>
    public async Task RefreshAsync()
    {
        // Realigning before the gate lets a scope switch cancel a refresh that is still running.
        ResetScope();
        if (_scope is not { } scope) return;
        var ct = _lifetime.Token;
        // A busy gate records a rerun instead of waiting.
        if (!await _gate.WaitAsync(0)) { _rerun = true; return; }
        try { await RefreshCoreAsync(scope, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e)
        {
            System.Diagnostics.Trace.WriteLine("[session-cleanup] refresh: " + e.GetType().Name);
            // Any failure other than our own cancellation marks cleanup unavailable for display.
            _unavailable = true;
        }
        finally { _gate.Release(); Notify(); }
        // The rerun re-enters RefreshAsync, which re-reads the scope first.
        if (_rerun) { _rerun = false; await RefreshAsync(); }
    }

    private async Task RefreshCoreAsync(CleanupScope scope, CancellationToken ct)
    {
        // Stored state loads first so the local journal and pending choice are known before any
        // sync.
        await ReloadAsync(scope, ct);
        if (_readPendingDeletes is not null)
        {
            var pendingDeletes = await _readPendingDeletes(scope, ct);
            // Discards the result if the scope changed during the read.
            ct.ThrowIfCancellationRequested();
            _pendingDeletes = pendingDeletes;
        }
        var caps = await _api.CapabilitiesAsync(scope, ct);
        // Unavailable when the call failed or AutomaticCleanup is not true; Supported decides
        // whether anything further runs.
        _unavailable = !caps.Succeeded || caps.Data?.AutomaticCleanup != true;
        if (!caps.Succeeded || caps.Data?.Supported != true) return;
        await _deletions.ReconcileAsync(scope, ct);
        // Favorites still sync while automatic cleanup is unavailable; only the
        // policy and batch phases are skipped then.
        if (_unavailable) { await SyncFavoritesAsync(scope, ct); return; }
        await ResumeCleanupAsync(scope, ct);
    }

    /// <summary>Reads the policy, syncs a pending choice, then finishes any batch.</summary>
    private async Task ResumeCleanupAsync(CleanupScope scope, CancellationToken ct)
    {
        // The first read is kept because its server date is the last fallback for the clock.
        var policyRead = await _api.GetPolicyAsync(scope, ct);
        var policy = policyRead.Data;
        if (policy is null) return;
        var pending = _state.PendingPolicy;
        if (pending is not null)
        {
            var saved = await _api.PutPolicyAsync(scope, new() { State = pending.State, ExpectedRevision = pending.ExpectedRevision, Source = pending.Source }, ct);
            // On conflict the server state is adopted only if the stored pending choice is
            // unchanged; a pending disable is retargeted at the new revision unless the server is
            // already disabled, and any other pending choice is dropped. Example: pending disable
            // at revision 3, server enabled at 5, gives a disable expecting 5, sent next refresh.
            if (saved.Status == CleanupApiStatus.Conflict)
            {
                var current = await _api.GetPolicyAsync(scope, ct);
                if (current.Data is not null)
                    await ChangeAsync(scope, s => s.PendingPolicy != pending ? s : s with { PolicyState = current.Data.State, PolicyRevision = current.Data.Revision, PendingPolicy = pending.State == "disabled" && current.Data.State != "disabled" ? pending with { ExpectedRevision = current.Data.Revision } : null }, ct);
                return;
            }
            // A failed save keeps the pending choice for the next refresh.
            if (saved.Data is null) return;
            policy = saved.Data;
            // Clears only the same pending choice, so one made meanwhile survives.
            await ChangeAsync(scope, s => s.PendingPolicy == pending ? s with { PendingPolicy = null } : s, ct);
        }
        if (_state.PolicyState != policy.State || _state.PolicyRevision != policy.Revision)
        {
            // Entering the enabled state forces a fresh preparation.
            if (_state.PolicyState != policy.State && policy.State == "enabled") _forcePrepare = true;
            await ChangeAsync(scope, s => s with { PolicyState = policy.State, PolicyRevision = policy.Revision }, ct);
        }
        // A new account at revision 0 on a fresh install is enabled without asking.
        var firstInstallDefault = policy.NewAccount && policy.Revision == 0 && _cohort == InstallCohort.FreshInstall;
        if (policy.State == "pendingChoice" && !_asked && (firstInstallDefault || _presenter.IsInteractive))
        {
            _asked = true;
            var choice = firstInstallDefault ? CleanupChoice.Enable : await _presenter.ShowChoiceAsync(ct);
            ct.ThrowIfCancellationRequested();
            // Any other answer leaves the policy pending, and _asked stays set so no second prompt
            // appears.
            if (choice is CleanupChoice.Enable or CleanupChoice.KeepDisabled)
            {
                // Stored before the request so a failed PUT is retried through the pending branch
                // next refresh.
                var pendingChange = new PendingPolicyChange(choice == CleanupChoice.Enable ? "enabled" : "disabled", policy.Revision, firstInstallDefault ? "firstInstall" : "choice");
                await ChangeAsync(scope, s => s with { PendingPolicy = pendingChange }, ct);
                var response = await _api.PutPolicyAsync(scope, new() { State = pendingChange.State, ExpectedRevision = pendingChange.ExpectedRevision, Source = pendingChange.Source }, ct);
                if (response.Data is null) return;
                policy = response.Data;
                await ChangeAsync(scope, s => s with { PolicyState = policy.State, PolicyRevision = policy.Revision, PendingPolicy = s.PendingPolicy == pendingChange ? null : s.PendingPolicy }, ct);
                if (policy.State == "enabled") _forcePrepare = true;
            }
        }
        // Batches run only after every journal entry synced and no policy change is waiting.
        if (!await SyncFavoritesAsync(scope, ct) || _state.PendingPolicy is not null) return;
        var enriched = await _api.GetBatchAsync(scope, ct);
        if (enriched.Data is null) return;
        var batch = enriched.Data.Batch;
        // Runs for any policy state, before the enabled check.
        await _deletions.ResumePriorBatchesAsync(scope, batch?.Id, ct);
        if (policy.State != "enabled") return;
        // Time comes from server values in this order; the local clock is never used here.
        var serviceNow = batch?.ServerNowUtc ?? enriched.Data.ServerNowUtc ?? enriched.ServerDateUtc ?? policyRead.ServerDateUtc;
        if (serviceNow is null) return;
        // Prepares when there is no batch and it is forced, never evaluated, or a day has passed.
        // Example: last run at 10:00, now 09:59 next day, so it is skipped.
        if (batch is null && (_forcePrepare || _state.LastEvaluationUtc is null || serviceNow.Value >= _state.LastEvaluationUtc.Value.AddDays(1)))
        {
            var local = await _deletions.LocalCandidatesAsync(scope, serviceNow.Value, ct);
            var prepared = await PrepareInventoryAsync(scope, local, serviceNow.Value, ct);
            if (prepared.Data is null) return;
            _forcePrepare = false;
            // The staged inventory is cleared once a batch was prepared.
            await ChangeAsync(scope, s => s with { LastEvaluationUtc = serviceNow, Inventory = null }, ct);
            batch = prepared.Data.Batch;
        }
        if (batch is not null && batch.Count > 0 && batch.State == "ready") await ProcessEntriesAsync(scope, batch, serviceNow.Value, ct);
    }

    internal async Task<CleanupApiResult<SessionCleanupBatchEnvelopeDto>> PrepareInventoryAsync(CleanupScope scope, IReadOnlyList<SessionCleanupCandidateDto> local, DateTime now, CancellationToken ct)
    {
        // Sorting by id makes the digest independent of input order.
        var sorted = local.OrderBy(x => x.SessionId).ToArray();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var item in sorted)
        {
            hash.AppendData(item.SessionId.ToByteArray());
            // Each id and its end ticks feed the digest, so any change in candidates gives a new
            // digest.
            hash.AppendData(BitConverter.GetBytes(item.EndedAtUtc.Ticks));
        }
        var digest = Convert.ToHexString(hash.GetHashAndReset());
        var stage = _state.Inventory;
        // A new staging id starts when none exists, candidates changed, it is a day old or the
        // revision moved; otherwise uploading resumes at NextPage.
        if (stage is null || stage.Digest != digest || stage.StartedAtUtc.AddDays(1) <= now || stage.PolicyRevision != _state.PolicyRevision)
        {
            stage = new(Guid.NewGuid(), digest, 0, now, _state.PolicyRevision);
            await ChangeAsync(scope, s => s with { Inventory = stage }, ct);
        }
        // Up to 512 candidates are sent inline in one request.
        if (sorted.Length <= 512) return await _api.PrepareBatchAsync(scope, new() { OperationId = stage.Id, LocalCandidates = sorted }, ct);
        // Ceiling division: 1025 candidates give 3 pages of 512, 512 and 1.
        var count = (sorted.Length + 511) / 512;
        for (var page = stage.NextPage; page < count; page++)
        {
            // Stops if a policy choice appeared or the scope changed between pages.
            if (_state.PendingPolicy is not null || _currentScope() != scope) return new(CleanupApiStatus.ScopeChanged, null);
            var rows = sorted.AsSpan(page * 512, Math.Min(512, sorted.Length - page * 512)).ToArray();
            var receipt = await _api.PutInventoryPageAsync(scope, stage.Id, page, new(rows), ct);
            // The receipt must echo the page number and row count, or the upload stops.
            if (!receipt.Succeeded || receipt.Data?.Page != page || receipt.Data.Count != rows.Length)
            {
                // NotFound or Conflict drops the stage so the next attempt restarts with a new id.
                if (receipt.Status is CleanupApiStatus.NotFound or CleanupApiStatus.Conflict) await ChangeAsync(scope, s => s with { Inventory = null }, ct);
                // A success with a mismatched echo is reported as Invalid.
                return new(receipt.Succeeded ? CleanupApiStatus.Invalid : receipt.Status, null);
            }
            stage = stage with { NextPage = page + 1 };
            // Progress is persisted per page, so a later refresh resumes after the last accepted
            // page.
            await ChangeAsync(scope, s => s with { Inventory = stage }, ct);
        }
        if (_state.PendingPolicy is not null || _currentScope() != scope) return new(CleanupApiStatus.ScopeChanged, null);
        var result = await _api.PrepareBatchAsync(scope, new() { OperationId = stage.Id, InventoryId = stage.Id, PageCount = count }, ct);
        // Same reset as for pages when the server no longer accepts the staged inventory.
        if (result.Status is CleanupApiStatus.NotFound or CleanupApiStatus.Conflict) await ChangeAsync(scope, s => s with { Inventory = null }, ct);
        return result;
    }

    private async Task ProcessEntriesAsync(CleanupScope scope, SessionCleanupBatchDto batch, DateTime serviceNow, CancellationToken ct)
    {
        // Seen cursors stop the loop if the server repeats one.
        string? cursor = null; var cursors = new HashSet<string>();
        do
        {
            var page = await _api.GetBatchEntriesAsync(scope, batch.Id, cursor, ct);
            if (page.Data is null) break;
            foreach (var entry in page.Data.Items)
            {
                ct.ThrowIfCancellationRequested();
                // Rechecked per entry because each deletion awaits and state may change meanwhile.
                if (_scope != scope || _currentScope() != scope || _state.PendingPolicy is not null || _state.PolicyState != "enabled") return;
                // Only pending or claimed entries are deleted, skipping favorites including
                // unsynced journal favorites.
                if (entry.State is "pending" or "claimed" && !IsFavorite(entry.SessionId)) await _deletions.AutomaticAsync(scope, batch.Id, entry, serviceNow, ct);
            }
            cursor = page.Data.NextCursor;
        } while (cursor is not null && cursors.Add(cursor));
    }

    private async Task<bool> SyncFavoritesAsync(CleanupScope scope, CancellationToken ct)
    {
        // Snapshot in ordinal order, since ChangeAsync replaces the journal while looping.
        foreach (var change in _state.Journal.OrderBy(x => x.Ordinal).ToList())
        {
            var saved = await _api.PutFavoriteAsync(scope, change.SessionId, new() { OperationId = change.OperationId, Favorite = change.Favorite }, ct);
            // A conflict for a deleted session counts as done and removes it from the favorites.
            var deleted = saved.Status == CleanupApiStatus.Conflict && saved.Code == "SESSION_DELETED";
            // Any other mismatch stops the sync, leaving this and later entries in the journal.
            if (!deleted && saved.Data?.SessionId != change.SessionId) return false;
            await ChangeAsync(scope, s => s with { Journal = s.Journal.Where(x => x.OperationId != change.OperationId).ToList(), ConfirmedFavorites = deleted ? s.ConfirmedFavorites.Where(id => id != change.SessionId).ToArray() : saved.Data!.Favorite ? s.ConfirmedFavorites.Append(change.SessionId).Distinct().ToArray() : s.ConfirmedFavorites.Where(id => id != change.SessionId).ToArray() }, ct);
            // Bumped on each confirmed change so observers can spot favorite updates.
            ConfirmedFavoritesVersion++;
        }
        var ids = new HashSet<Guid>(); string? cursor = null; var cursors = new HashSet<string>();
        do
        {
            var page = await _api.GetFavoritesPageAsync(scope, cursor, ct);
            if (page.Data is null) return false;
            foreach (var item in page.Data.Items) ids.Add(item.SessionId);
            cursor = page.Data.NextCursor;
            // A repeated cursor fails the sync instead of looping.
            if (cursor is not null && !cursors.Add(cursor)) return false;
        } while (cursor is not null);
        // The server list replaces the confirmed set only when it was unknown or differs.
        if (!_state.FavoritesKnown || !ids.SetEquals(_state.ConfirmedFavorites)) { await ChangeAsync(scope, s => s with { ConfirmedFavorites = ids.ToList(), FavoritesKnown = true }, ct); ConfirmedFavoritesVersion++; }
        // True only when the journal is empty.
        return _state.Journal.Count == 0;
    }

    public async Task SetFavoriteAsync(CleanupScope scope, Guid id, bool value)
    {
        // The ordinal comes from NextOrdinal inside the same store update, keeping entries in
        // write order.
        if (_currentScope() != scope || !await PersistChoiceAsync(scope, s => s with { Journal = [.. s.Journal, new FavoriteJournalEntry(id, value, Guid.NewGuid(), s.NextOrdinal)], NextOrdinal = s.NextOrdinal + 1 }, _lifetime.Token)) return;
        Notify();
        await RefreshAsync();
    }
    [RelayCommand] private Task EnableAsync() => ChooseAsync(true);
    [RelayCommand] private Task DisableAsync() => ChooseAsync(false);
    private async Task ChooseAsync(bool enabled)
    {
        if (_scope is not { } scope || _currentScope() != scope) return;
        // The choice expects the current confirmed revision.
        if (!await PersistChoiceAsync(scope, s => s with { PendingPolicy = new(enabled ? "enabled" : "disabled", s.PolicyRevision, "choice") }, _lifetime.Token)) return;
        // Enabling forces preparation; disabling clears the flag.
        _forcePrepare = enabled;
        Notify();
        await RefreshAsync();
    }
    private async Task<bool> PersistChoiceAsync(CleanupScope scope, Func<CleanupScopeState, CleanupScopeState> change, CancellationToken ct)
    {
        // A successful save clears an earlier save failure.
        try { await ChangeAsync(scope, change, ct); _localSaveFailed = false; return true; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { _localSaveFailed = true; Notify(); return false; }
    }
    private async Task ChangeAsync(CleanupScope scope, Func<CleanupScopeState, CleanupScopeState> change, CancellationToken ct)
    {
        var updated = await _store.UpdateAsync(scope, change, ct);
        ct.ThrowIfCancellationRequested();
        // The store result is adopted only while this scope is still active; a cancel after the
        // write skips adopting it.
        if (_scope == scope) _state = updated;
    }
    private async Task ReloadAsync(CleanupScope scope, CancellationToken ct)
    {
        var loaded = await _store.LoadAsync(scope, ct);
        ct.ThrowIfCancellationRequested();
        // Replaces the in-memory state unconditionally with what the store returned.
        _state = loaded;
    }
}
