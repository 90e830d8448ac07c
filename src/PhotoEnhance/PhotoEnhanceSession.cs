namespace BrareTec.PhotoEnhance;

/// <summary>
/// One photo's enhancement as the tile and the window use it: the draft the user shapes, the
/// service's offer (caps and quote), the running job (followed until it ends), the versions, and
/// applying one as the dish's photo. Every change makes a new <see cref="Ui"/> snapshot and raises
/// <see cref="Changed"/>, possibly off the UI thread.
/// </summary>
public sealed class PhotoEnhanceSession(PhotoEnhanceJobs jobs, PhotoEnhancePhotoRef photo, string locale,
    string? photoKind, bool inline, TimeSpan? pollEvery, Action<PhotoEnhanceApplyResult>? onApplied)
{
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _life = new();
    private readonly TimeSpan _poll = pollEvery ?? TimeSpan.FromSeconds(1);
    private PhotoEnhanceUi _ui = new() { Draft = PhotoEnhanceDraft.Default with { PhotoKind = photoKind } };
    private string? _lastApplyTried;

    public PhotoEnhanceUi Ui { get { lock (_gate) return _ui; } }
    public string Locale => locale;
    /// <summary>The inline tile (true) or the full window.</summary>
    public bool Inline => inline;
    public event Action<PhotoEnhanceUi>? Changed;

    private void Update(Func<PhotoEnhanceUi, PhotoEnhanceUi> change)
    {
        PhotoEnhanceUi now;
        lock (_gate) now = _ui = change(_ui);
        if (!_life.IsCancellationRequested) Changed?.Invoke(now);
    }

    private static PhotoEnhanceProblem ProblemOf(Exception e) => new(e switch
    {
        PhotoEnhanceJobs.RefusedException r => r.Code,
        HttpRequestException { StatusCode: null } => "offline",
        HttpRequestException h => "http_" + (int)h.StatusCode!,
        _ => "unknown",
    });

    /// <summary>Reads the offer, the versions and the job last started for this photo; a job
    /// still running is followed.</summary>
    public async Task OpenAsync()
    {
        Update(u => u with { Loading = true, Problem = null });
        try
        {
            var ct = _life.Token;
            var caps = await jobs.CapsAsync(photo, ct).ConfigureAwait(false);
            var history = await jobs.HistoryAsync(photo, ct).ConfigureAwait(false);
            PhotoEnhanceJob? job = null;
            if (jobs.Remembered(photo) is { } note)
            {
                job = await jobs.JobAsync(note.JobId, ct).ConfigureAwait(false);
                // A result set aside or made the photo is no news any more.
                if (job.State is "dismissed" or "applied" or "canceled") job = null;
            }
            Update(u => u with { Caps = caps, History = history, Job = job, Running = job?.State == "running", Loading = false });
            await QuoteAsync().ConfigureAwait(false);
            if (job?.State == "running") await FollowAsync(job.JobId).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Loading = false, Problem = ProblemOf(e) }); }
    }

    public Task ReloadAsync() => OpenAsync();
    public Task CheckConnectionAsync() => OpenAsync();

    private async Task QuoteAsync()
    {
        var draft = Ui.Draft;
        Update(u => u with { Quoting = true });
        try
        {
            var quote = await jobs.QuoteAsync(photo, draft, _life.Token).ConfigureAwait(false);
            // A quote for a draft changed meanwhile is dropped; the newer one follows.
            Update(u => u.Draft == draft ? u with { Quote = quote, Quoting = false } : u);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Quoting = false, Problem = ProblemOf(e) }); }
    }

    /// <summary>Starts a job for the draft and follows it to its end.</summary>
    public async Task RunAsync(object? _ = null)
    {
        if (Ui is { Starting: true } or { Running: true }) return;
        var draft = Ui.Draft;
        Update(u => u with { Starting = true, Problem = null, CanceledJobId = null, ApplyProblem = null });
        try
        {
            var job = await jobs.StartAsync(photo, draft, _life.Token).ConfigureAwait(false);
            Update(u => u with { Starting = false, Running = true, Job = job, LastApply = null });
            await FollowAsync(job.JobId).ConfigureAwait(false);
            // The balance was charged: the offer is read again.
            var caps = await jobs.CapsAsync(photo, _life.Token).ConfigureAwait(false);
            Update(u => u with { Caps = caps });
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Starting = false, Running = false, Problem = ProblemOf(e) }); }
    }

    public Task RedoPaidAsync() => RunAsync();

    /// <summary>Runs the last job's operations again, when its result allows a free redo.</summary>
    public Task RedoFreeAsync() =>
        PhotoEnhanceJobFacts.LatestResult(Ui.Job)?.FreeRedoAvailable == true ? RunAsync() : Task.CompletedTask;

    private async Task FollowAsync(string jobId)
    {
        while (true)
        {
            await Task.Delay(_poll, _life.Token).ConfigureAwait(false);
            var job = await jobs.JobAsync(jobId, _life.Token).ConfigureAwait(false);
            if (Ui.Job?.JobId != jobId) return;          // canceled or replaced meanwhile
            var done = job.State != "running";
            Update(u => u with { Job = job, Running = !done });
            if (!done) continue;
            if (job.Result is not null)
            {
                var history = await jobs.HistoryAsync(photo, _life.Token).ConfigureAwait(false);
                Update(u => u with { History = history });
            }
            return;
        }
    }

    public bool CanCancel() => Ui is { Running: true, Starting: false, Job: not null };

    public async Task CancelAsync()
    {
        if (Ui.Job is not { State: "running" } job) return;
        try
        {
            await jobs.CancelAsync(job.JobId, _life.Token).ConfigureAwait(false);
            jobs.Forget(photo);
            Update(u => u with { Job = null, Running = false, CanceledJobId = job.JobId });
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Problem = ProblemOf(e) }); }
    }

    /// <summary>Makes a version (the latest result when none is named) the dish's photo.</summary>
    public async Task ApplyAsync(string? versionId = null)
    {
        versionId ??= PhotoEnhanceJobFacts.LatestResult(Ui.Job)?.VersionId;
        if (versionId is null || Ui.Applying) return;
        _lastApplyTried = versionId;
        Update(u => u with { Applying = true, ApplyProblem = null });
        try
        {
            var r = await jobs.ApplyAsync(photo, versionId, _life.Token).ConfigureAwait(false);
            Update(u => u with
            {
                Applying = false, LastApply = r, AppliedVersionId = versionId,
                Job = u.Job?.Result?.VersionId == versionId ? u.Job with { State = "applied" } : u.Job,
            });
            onApplied?.Invoke(r);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Applying = false, ApplyProblem = ProblemOf(e) }); }
    }

    public Task RetryApplyAsync() => ApplyAsync(_lastApplyTried);

    /// <summary>Brings back the photo from before the last apply.</summary>
    public async Task UndoApplyAsync()
    {
        if (Ui.AppliedVersionId is not { } applied) return;
        try
        {
            var r = await jobs.UndoAsync(photo, applied, _life.Token).ConfigureAwait(false);
            Update(u => u with { LastApply = null, AppliedVersionId = null, Job = u.Job is { State: "applied" } j ? j with { State = "needs_review" } : u.Job });
            onApplied?.Invoke(r);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { ApplyProblem = ProblemOf(e) }); }
    }

    /// <summary>The result is not wanted: the photo stays as it is.</summary>
    public async Task KeepOriginalAsync()
    {
        if (Ui.Job is not { } job) return;
        try
        {
            await jobs.DismissAsync(job.JobId, _life.Token).ConfigureAwait(false);
            jobs.Forget(photo);
            Update(u => u with { Job = null });
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Problem = ProblemOf(e) }); }
    }

    public async Task MoreHistoryAsync()
    {
        try
        {
            var history = await jobs.HistoryAsync(photo, _life.Token).ConfigureAwait(false);
            Update(u => u with { History = history });
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Problem = ProblemOf(e) }); }
    }

    public async Task RateAsync(bool up, string? reason)
    {
        if (Ui.Job is not { } job) return;
        try { await jobs.RateAsync(job.JobId, up, reason, _life.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception e) { Update(u => u with { Problem = ProblemOf(e) }); }
    }

    /// <summary>The ready result has been looked at.</summary>
    public void MarkSeen()
    {
        if (Ui.Job is { State: "needs_review" } job) jobs.Remember(photo, job.JobId, seen: true);
    }

    // ---- the draft: each change asks for a new quote ----

    private void Edit(Func<PhotoEnhanceDraft, PhotoEnhanceDraft> change)
    {
        Update(u => u with { Draft = change(u.Draft), Problem = u.Problem?.Code == "insufficient_balance" ? null : u.Problem });
        _ = QuoteAsync();
    }

    public void SetWish(string wish) => Edit(d => d with { Wish = wish.Length > 300 ? wish[..300] : wish });
    public void SetKind(string kind) => Edit(d => d with { PhotoKind = kind });
    public void SetRatio(string ratio) => Edit(d => d with { Geo = d.Geo with { Ratio = ratio } });
    public void ResetGeometry() => Edit(d => d with { Geo = PhotoEnhanceDraft.Default.Geo });
    public void Rotate() => Edit(d => d with { Geo = d.Geo with { RotationDeg = (d.Geo.RotationDeg + 90) % 360 } });
    public void SetPeopleConsent(bool on) => Edit(d => d with { PeopleConsent = on });

    public void ToggleOp(string op) => Edit(d => d with
    {
        Ops = d.Ops.Contains(op) ? d.Ops.Where(o => o != op).ToList() : [.. d.Ops, op],
    });

    /// <summary>One background at most: choosing one replaces the other; null removes it.</summary>
    public void SetBackground(string? background) => Edit(d => d with
    {
        Ops = [.. d.Ops.Where(o => !PhotoEnhanceContract.IsBackground(o)), .. background is null ? [] : new[] { background }],
    });

    /// <summary>Stops following the job and raising changes.</summary>
    public void Close()
    {
        if (!_life.IsCancellationRequested) _life.Cancel();
    }
}
