/*
 * Keeps one hidden Word Automation instance alive on a dedicated STA thread so that repeated
 * comparisons do not pay startup cost each time. Public calls post closures to a blocking queue,
 * and one worker thread runs them in order. The Word object and the compare counter are touched
 * only on that thread, and results return through TaskCompletionSource tasks. After each job the
 * instance is recycled once its accumulated compare weight reaches ten, and the worker drops it
 * after five idle minutes. Shutdown posts a drop job and kills the recorded process directly if
 * that job does not finish in time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DOCXCompare;

/// <summary>
/// One long-lived Word Automation instance owned by a single STA worker thread.
/// </summary>
public static class WarmWordEngine
{
    /// <summary>
    /// While an instance exists, the worker waits this long for a job; if none arrives it drops
    /// Word but keeps the thread.
    /// </summary>
    static readonly TimeSpan IdleShutdown = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Threshold on summed job weights: a one-to-many run over four files adds 4, so the counter
    /// goes 4, 8, 12, and the recycle fires at 12.
    /// </summary>
    const int RecycleAfterCompares = 10;

    /// <summary>
    /// Guards creation of the thread and queue in Post and the read of _thread in Shutdown.
    /// </summary>
    static readonly object Sync = new();
    static BlockingCollection<Action>? _queue;
    static Thread? _thread;
    static bool _processExitHooked;
    /// <summary>
    /// Set by Shutdown and cleared by any new work, so the ProcessExit handler calls Shutdown only
    /// when no shutdown has run since the last request.
    /// </summary>
    static volatile bool _shutdownRan;
    /// <summary>
    /// Collapses repeated WarmUp calls into one queued job until that job finishes.
    /// </summary>
    static volatile bool _warmQueued;

    // Owned by the STA worker thread only.
    static dynamic? _word;
    /// <summary>
    /// Identifies the WINWORD process launched for _word; it is used to detect that the process
    /// died and to kill it.
    /// </summary>
    static WordComparer.WordProcessIdentity? _process;
    static int _comparesOnInstance;

    public static void WarmUp()
    {
        if (_warmQueued) return;
        _warmQueued = true;
        _shutdownRan = false;
        Post(() =>
        {
            // Failures are swallowed because WarmUp is fire-and-forget; finally clears the flag so
            // later calls can queue again.
            try { EnsureWordOnThread(null, out _); }
            catch { }
            finally { _warmQueued = false; }
        });
    }

    /// <summary>
    /// Unlike WarmUp, calls are not coalesced, and a startup failure surfaces through the returned
    /// task.
    /// </summary>
    public static Task WarmUpAsync()
    {
        _shutdownRan = false;
        // Running continuations asynchronously keeps awaiting code off the STA worker, which would
        // otherwise stall the queue inside SetResult.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { EnsureWordOnThread(null, out _); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    public static Task<CompareResult> CompareAsync(
        string originalPath,
        string revisedPath,
        string outputDir,
        ComparisonOptions options,
        bool licensed,
        Action<string>? progress,
        MarkupStyle markup)
    {
        // A null options argument falls back to DetectFormatting on; the job counts as weight 1
        // toward recycling.
        return RunAsync(
            word => (CompareResult)WordComparer.CompareCore(
                word,
                originalPath,
                revisedPath,
                outputDir,
                options ?? new ComparisonOptions { DetectFormatting = true },
                licensed,
                null,
                markup,
                progress),
            progress);
    }

    public static Task<OneToManyResult> CompareOneToManyAsync(
        string originalPath,
        IReadOnlyList<string> modifiedPaths,
        string outputDir,
        ComparisonOptions options,
        bool licensed,
        Action<string>? progress,
        MarkupStyle markup)
    {
        // The recycle weight is the number of modified files, at least 1, and a null list counts
        // as 1.
        return RunAsync(
            word => (OneToManyResult)WordComparer.CompareOneToManyCore(
                word,
                originalPath,
                modifiedPaths,
                outputDir,
                options,
                licensed,
                progress,
                markup),
            progress,
            Math.Max(1, modifiedPaths?.Count ?? 1));
    }

    public static void Shutdown(TimeSpan? wait = null)
    {
        _shutdownRan = true;
        Thread? worker;
        lock (Sync) worker = _thread;
        if (worker is not { IsAlive: true }) return;

        // Read off the worker thread before posting, so the process can still be killed if the
        // worker never runs the drop job.
        var owned = _process;
        var done = new ManualResetEventSlim(false);
        Post(() =>
        {
            DropWordOnThread();
            done.Set();
        });
        // Waits two seconds by default.
        if (!done.Wait(wait ?? TimeSpan.FromSeconds(2)))
            WordComparer.StopOwnedWordProcess(owned);
    }

    static Task<T> RunAsync<T>(Func<dynamic, T> work, Action<string>? progress, int recycleWeight = 1)
    {
        _shutdownRan = false;
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        Post(() =>
        {
            try
            {
                dynamic word = EnsureWordOnThread(progress, out var reusedExisting);
                // Retries once, only if a reused instance failed with a disconnected-server
                // HRESULT and the process check confirms it died; a failure on a freshly started
                // instance is not retried, and a failing retry reaches the outer catch.
                try
                {
                    tcs.SetResult(work(word));
                }
                catch (Exception ex) when (reusedExisting && IsWordGone(ex) && WarmWordProcessDead())
                {
                    // Word closed while we were reusing the bridge. Fresh instance, one retry.
                    DropWordOnThread();
                    try { progress?.Invoke("Restarting the comparison engine…"); } catch { }
                    tcs.SetResult(work(EnsureWordOnThread(progress, out _)));
                }
            }
            catch (Exception ex)
            {
                // Discards the instance only if it is actually dead, so ordinary comparison errors
                // keep the warm instance.
                DropWordIfDeadOnThread();
                tcs.SetException(ex);
            }
            finally
            {
                // Runs after success or failure, so failed jobs also count toward recycling.
                HousekeepingOnThread(recycleWeight);
            }
        });

        return tcs.Task;
    }

    static dynamic EnsureWordOnThread(Action<string>? progress, out bool reusedExisting)
    {
        if (_word != null)
        {
            if (!WarmWordProcessDead())
            {
                reusedExisting = true;
                return _word;
            }
            DropWordOnThread();
        }

        reusedExisting = false;
        try { progress?.Invoke("Starting the comparison engine…"); } catch { }

        // Returns null when no Word.Application ProgID is registered.
        var type = Type.GetTypeFromProgID("Word.Application");
        if (type == null)
            throw new InvalidOperationException(
                "The document comparison engine isn't available on this system. " +
                "A compatible DOCX engine must be installed to run comparisons.");

        // Word process IDs that exist before the launch let IdentifyOwnedWordProcess tell the new
        // process apart from the user's own Word windows.
        var preexisting = WordComparer.SnapshotWordProcessIds();
        dynamic word = Activator.CreateInstance(type)!;
        WordComparer.WordProcessIdentity? identity = null;
        try
        {
            word.Visible = false;
            word.DisplayAlerts = 0; // wdAlertsNone
            identity = WordComparer.IdentifyOwnedWordProcess(word, preexisting);
            try { word.Options.Pagination = true; } catch { }
        }
        catch
        {
            // Identity stays null if identification itself threw; a quiet second attempt gives the
            // cleanup a process it can stop.
            identity ??= TryIdentify(word, preexisting);
            try { word.Quit(WordComparer.WdDoNotSaveChanges); } catch { }
            WordComparer.ReleaseQuietly(word);
            WordComparer.StopOwnedWordProcess(identity);
            throw;
        }

        // Fields are set only after setup succeeds, so a failed start leaves no half-configured
        // instance.
        _word = word;
        _process = identity;
        _comparesOnInstance = 0;
        return word;
    }

    static WordComparer.WordProcessIdentity? TryIdentify(dynamic word, HashSet<int> preexisting)
    {
        try { return WordComparer.IdentifyOwnedWordProcess(word, preexisting); }
        catch { return null; }
    }

    static bool WarmWordProcessDead()
    {
        // With a recorded identity, the PID must still exist, still be WINWORD and have the same
        // start time, which guards against PID reuse; otherwise a cheap COM property read serves
        // as the probe, and any exception counts as dead.
        if (_word == null) return true;
        var owned = _process;
        if (owned != null)
        {
            try
            {
                using var p = Process.GetProcessById(owned.ProcessId);
                return p.HasExited
                    || !p.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase)
                    || p.StartTime.ToUniversalTime() != owned.StartTimeUtc;
            }
            catch { return true; }
        }
        try
        {
            _ = (string)_word.Version;
            return false;
        }
        catch { return true; }
    }

    static void DropWordOnThread()
    {
        dynamic? word = _word;
        var owned = _process;
        // State is cleared before quitting, so later calls see no instance even if the teardown
        // below throws.
        _word = null;
        _process = null;
        _comparesOnInstance = 0;
        if (word == null) return;
        try { word.Quit(WordComparer.WdDoNotSaveChanges); } catch { }
        WordComparer.ReleaseQuietly(word);
        word = null;
        // Two collect and finalize passes let COM wrappers freed by finalizers in the first pass
        // be released before the process is stopped.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        WordComparer.StopOwnedWordProcess(owned);
    }

    static void DropWordIfDeadOnThread()
    {
        if (_word != null && WarmWordProcessDead())
            DropWordOnThread();
    }

    static void HousekeepingOnThread(int weight)
    {
        // With no instance there is nothing to count or recycle.
        if (_word == null) return;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        _comparesOnInstance += Math.Max(1, weight);
        if (_comparesOnInstance >= RecycleAfterCompares)
        {
            DropWordOnThread();
            // Restarts eagerly so the next job finds a warm instance; on failure the next job
            // tries again.
            try { EnsureWordOnThread(null, out _); }
            catch { }
        }
    }

    static bool IsWordGone(Exception ex)
    {
        // Walks the inner-exception chain, since late-bound calls can wrap the COMException.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is COMException com)
            {
                unchecked
                {
                    // The unchecked cast turns the negative int HResult into a uint that matches
                    // the hex literals.
                    uint h = (uint)com.HResult;
                    if (h is 0x800706BFu or 0x800706BEu or 0x800706BAu
                          or 0x80010108u   /* RPC_E_DISCONNECTED */
                          or 0x80010007u or 0x80010012u) /* server died */
                        return true;
                }
            }
        }
        return false;
    }

    static void Post(Action job)
    {
        lock (Sync)
        {
            // Starts a thread with a fresh queue on first use or after the previous thread died.
            if (_thread == null || !_thread.IsAlive)
            {
                _queue = new BlockingCollection<Action>();
                _thread = new Thread(WorkerLoop) { IsBackground = true, Name = "SidetrackWarmWordSTA" };
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start(_queue);

                // If the COM channel is severed and .NET never runs the RCW finalizer, WINWORD can outlive us.
                if (!_processExitHooked)
                {
                    _processExitHooked = true;
                    // Hooked once per process, because the flag is checked and set under the lock.
                    AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                    {
                        if (!_shutdownRan) Shutdown(TimeSpan.FromSeconds(1));
                    };
                }
            }
            _queue!.Add(job);
        }
    }

    static void WorkerLoop(object? state)
    {
        var queue = (BlockingCollection<Action>)state!;
        while (true)
        {
            // A wait of -1 blocks indefinitely when no instance exists, so the idle timeout
            // applies only while Word is alive.
            int wait = _word != null ? (int)IdleShutdown.TotalMilliseconds : -1;
            if (!queue.TryTake(out var job, wait))
            {
                DropWordOnThread();
                continue;
            }
            // Exceptions are swallowed so that one job cannot end the loop; jobs report their own
            // errors through their tasks.
            try { job(); }
            catch { }
        }
    }

}
