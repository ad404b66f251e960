// Stand-in for the Microsoft Edge WebView2 runtime off Windows; it renders nothing.
// This file: downloads, streamed to a ".crdownload" file beside ResultFilePath and renamed when complete.
using Reason = Microsoft.Web.WebView2.Core.CoreWebView2DownloadInterruptReason;
using State = Microsoft.Web.WebView2.Core.CoreWebView2DownloadState;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    internal readonly Deferrals Deferrals = new();
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string path)
    { DownloadOperation = operation; ResultFilePath = path; }
    public CoreWebView2DownloadOperation DownloadOperation { get; }
    public string ResultFilePath { get; set; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
    public CoreWebView2Deferral GetDeferral() => Deferrals.Take();
}

public class CoreWebView2DownloadOperation
{
    readonly object gate = new();
    readonly UiContext ui;
    readonly Func<long, CancellationToken, Task<Fetched>> refetch;
    readonly CancellationToken life;
    Fetched? first;
    CancellationTokenSource? run;
    Task pump = Task.CompletedTask;
    long received;

    internal CoreWebView2DownloadOperation(string uri, Fetched response, UiContext ui,
        Func<long, CancellationToken, Task<Fetched>> refetch, CancellationToken life)
    {
        Uri = uri; first = response; this.ui = ui; this.refetch = refetch; this.life = life;
        TotalBytesToReceive = response.Length is long n ? (ulong)n : null;
    }

    public string Uri { get; }
    public string ResultFilePath { get; private set; } = "";
    public long BytesReceived => Interlocked.Read(ref received);
    public ulong? TotalBytesToReceive { get; private set; }
    public CoreWebView2DownloadState State { get; private set; } = State.InProgress;
    public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
    public bool CanResume { get; private set; }
    /// <summary>
    /// BytesReceivedChanged and StateChanged are the only download events in this stub; the
    /// WebView2 runtime's download operation also raises EstimatedEndTimeChanged.
    /// </summary>
    public event EventHandler<object>? BytesReceivedChanged, StateChanged;

    string Partial => ResultFilePath + ".crdownload";

    /// <summary>The DownloadStarting handlers are done and did not cancel: start writing.</summary>
    internal void Begin(string path)
    {
        lock (gate)
        {
            ResultFilePath = path;
            if (life.IsCancellationRequested || State != State.InProgress) { Refuse(); return; }
            life.Register(() => Interrupt(Reason.UserShutdown, false));
            Start();
        }
    }

    internal void Refuse()
    {
        lock (gate) { first?.Body.Dispose(); first = null; State = State.Interrupted; InterruptReason = Reason.UserCanceled; }
    }

    void Start() // writing resumes after the previous pump has stopped
    {
        var (cts, response, previous) = (run = CancellationTokenSource.CreateLinkedTokenSource(life), first, pump);
        first = null;
        pump = Task.Run(async () => { await previous; await PumpAsync(response, cts.Token); });
    }

    async Task PumpAsync(Fetched? response, CancellationToken token)
    {
        try
        {
            long offset = response is null && File.Exists(Partial) ? new FileInfo(Partial).Length : 0;
            response ??= await refetch(offset, token);
            if (response.Status is < 200 or >= 300) { Interrupt(Reason.ServerFailed, true); return; }
            if (response.Status != 206) offset = 0; // the server sent the whole body again
            Directory.CreateDirectory(Path.GetDirectoryName(Partial)!);
            await using (var file = new FileStream(Partial, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16, true))
            {
                Interlocked.Exchange(ref received, offset);
                var buffer = new byte[1 << 16];
                long raised = 0;
                int n;
                while ((n = await response.Body.ReadAsync(buffer, token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n), token);
                    Interlocked.Add(ref received, n);
                    if (System.Environment.TickCount64 - raised >= 100) { raised = System.Environment.TickCount64; Raise(false); }
                }
            }
            Raise(false);
            if (TotalBytesToReceive is ulong total && (ulong)BytesReceived < total) { Interrupt(Reason.NetworkFailed, true); return; }
            lock (gate)
            {
                if (token.IsCancellationRequested || State != State.InProgress) return;
                File.Move(Partial, ResultFilePath, true);
                State = State.Completed;
                CanResume = false;
            }
            Raise(true);
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (UnauthorizedAccessException) { Interrupt(Reason.FileAccessDenied, false); }
        catch (Exception) { Interrupt(Reason.NetworkFailed, true); }
        finally { response?.Body.Dispose(); }
    }

    void Raise(bool state) => ui.Post(() => (state ? StateChanged : BytesReceivedChanged)?.Invoke(this, null!));

    void Interrupt(CoreWebView2DownloadInterruptReason reason, bool canResume)
    {
        lock (gate)
        {
            if (State == State.Completed || State == State.Interrupted && (!CanResume || reason == Reason.UserPaused)) return;
            State = State.Interrupted;
            InterruptReason = reason;
            CanResume = canResume;
            run?.Cancel();
            if (!canResume && ResultFilePath.Length > 0) pump.ContinueWith(_ => { try { File.Delete(Partial); } catch (IOException) { } }, TaskScheduler.Default);
        }
        Raise(true);
    }

    /// <summary>Interrupted with reason UserPaused; the partial file is kept for Resume.</summary>
    public void Pause() => Interrupt(Reason.UserPaused, true);

    /// <summary>Interrupted with reason UserCanceled; the partial file is removed.</summary>
    public void Cancel() => Interrupt(Reason.UserCanceled, false);

    /// <summary>Continues an interrupted, resumable download, asking the server for the remaining range.</summary>
    public void Resume()
    {
        lock (gate)
        {
            if (State != State.Interrupted || !CanResume || life.IsCancellationRequested) return;
            State = State.InProgress;
            InterruptReason = Reason.None;
            CanResume = false;
            Start();
        }
        Raise(true);
    }
}
