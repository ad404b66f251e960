/*
 * Tracks WebView2 download operations per tab and mirrors each one into an observable list of
 * DownloadItem rows, saving progress through the browser store. Track builds a per-download Update
 * closure that runs on the UI thread. It is triggered by the operation's events, by a one-second
 * timer through Reconcile, and after Pause, Resume and Cancel. The operations, owners and updates
 * maps share the item Id as key and are emptied together once a download completes or stops
 * without a resume option. LoadAsync restores saved records before any live tracking begins.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Serilog;
using SlateBrowser.Models;

namespace SlateBrowser.Services;

public sealed class DownloadService(BrowserStore store)
{
    /// <summary>
    /// These three maps hold an Id only while its download is live, so HasActive and RemoveAsync
    /// treat operations as the set of live downloads.
    /// </summary>
    private readonly Dictionary<Guid, CoreWebView2DownloadOperation> operations = [];
    private readonly Dictionary<Guid, TabModel> owners = [];
    private readonly Dictionary<Guid, Action> updates = [];
    private readonly DispatcherTimer monitor = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Track runs once per download, so this flag keeps Reconcile from being subscribed to Tick
    /// more than once.
    /// </summary>
    private bool monitorAttached;
    public ObservableCollection<DownloadItem> Items { get; } = [];
    public event Action? Changed;
    public bool HasActive => operations.Values.Any(x => x.State == CoreWebView2DownloadState.InProgress);

    public async Task LoadAsync()
    {
        // Saved in-progress or paused records have no native operation after a restart, so Resume
        // and Cancel ignore them and they are relabelled as interrupted.
        foreach (var record in await store.DownloadsAsync())
            Items.Add(new DownloadItem
            {
                Id = record.Id,
                FilePath = record.FilePath,
                State = record.State == "In progress" || record.State.StartsWith("Paused") ? "Interrupted by shutdown" : record.State,
                Received = record.Received,
                Total = record.Total,
                Started = record.Started
            });
    }

    public void Track(CoreWebView2DownloadOperation operation, TabModel tab, string path)
    {
        var item = new DownloadItem
        {
            FilePath = path,
            IsPrivate = tab.IsPrivate,
            Total = (long)(operation.TotalBytesToReceive ?? 0)
        };
        // Newest downloads go to the top of the list.
        Items.Insert(0, item);
        operations[item.Id] = operation;
        owners[item.Id] = tab;
        tab.Downloading = true;

        // Captured by Update as a throttle: while in progress, a write happens at most about once
        // a second, and any other state is written on every call.
        var lastWrite = DateTimeOffset.MinValue;
        if (!monitorAttached)
        {
            monitor.Tick += (_, _) => Reconcile();
            monitorAttached = true;
        }
        monitor.Start();
        updates[item.Id] = () => Update(null, EventArgs.Empty);

        void Update(object? sender, object? _)
        {
            // Event callbacks may arrive off the UI thread, so the call is re-posted to keep the
            // maps and the item on the UI thread.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => Update(null, EventArgs.Empty));
                return;
            }
            // After terminal cleanup, late events or an already queued post do nothing.
            if (!operations.ContainsKey(item.Id)) return;
            item.CanResume = operation.CanResume;
            item.Received = operation.BytesReceived;
            item.Total = (long)(operation.TotalBytesToReceive ?? 0);
            item.State = operation.State switch
            {
                CoreWebView2DownloadState.Completed => "Completed",
                CoreWebView2DownloadState.Interrupted => operation.CanResume ? "Paused / interrupted" : $"Stopped: {operation.InterruptReason}",
                _ => "In progress"
            };
            // A resumable interruption stays tracked so Resume can still reach it; only completion
            // or an unresumable stop unhooks and forgets it.
            if (operation.State == CoreWebView2DownloadState.Completed || operation.State == CoreWebView2DownloadState.Interrupted && !operation.CanResume)
            {
                operation.BytesReceivedChanged -= Update;
                operation.StateChanged -= Update;
                operations.Remove(item.Id);
                owners.Remove(item.Id);
                updates.Remove(item.Id);
                item.CanResume = false;
                if (operations.Count == 0) monitor.Stop();
                // The tab keeps its Downloading flag if it still owns another live download.
                tab.Downloading = owners.Values.Any(owner => owner == tab);
            }
            // The first call always writes, because lastWrite starts at MinValue.
            if (operation.State != CoreWebView2DownloadState.InProgress || DateTimeOffset.UtcNow - lastWrite > TimeSpan.FromSeconds(1))
            {
                lastWrite = DateTimeOffset.UtcNow;
                _ = PersistAsync(item);
            }
            Changed?.Invoke();
        }
        operation.BytesReceivedChanged += Update;
        operation.StateChanged += Update;
        Update(null, EventArgs.Empty);
    }

    public void Reconcile()
    {
        // Completion can occur during a WebView2 gap. Re-reading the native operation is idempotent and
        // ensures the UI never remains stale or inactive at 100% after a lost terminal event.
        foreach (var update in updates.Values.ToArray())
        {
            // A failing download is logged by exception type only, and the loop goes on to refresh
            // the others.
            try { update(); }
            catch (Exception exception) { Log.Warning("Download reconciliation failed: {ErrorType}", exception.GetType().Name); }
        }
    }

    private async Task PersistAsync(DownloadItem item)
    {
        // Callers discard this task, so failures are logged here rather than rethrown.
        try { await store.SaveDownloadAsync(item); }
        catch (Exception exception) { Log.Error("Download metadata write failed: {ErrorType}", exception.GetType().Name); }
    }

    public void Pause(DownloadItem item)
    {
        if (operations.TryGetValue(item.Id, out var operation) && operation.State == CoreWebView2DownloadState.InProgress)
        {
            operation.Pause();
            Reconcile();
        }
    }

    public void Resume(DownloadItem item)
    {
        if (operations.TryGetValue(item.Id, out var operation) && operation.CanResume)
        {
            operation.Resume();
            Reconcile();
        }
    }

    public void Cancel(DownloadItem item)
    {
        if (operations.TryGetValue(item.Id, out var operation))
        {
            operation.Cancel();
            Reconcile();
        }
    }

    public async Task RemoveAsync(DownloadItem item)
    {
        // A live download must be finished or cancelled first; otherwise the row stays.
        if (operations.ContainsKey(item.Id)) return;
        Items.Remove(item);
        Changed?.Invoke();
        await store.RemoveDownloadAsync(item.Id);
    }

    public void CancelAll()
    {
        // Unlike the other cancel methods, no Reconcile follows; cleanup waits for StateChanged or
        // the timer.
        foreach (var operation in operations.Values.ToArray()) operation.Cancel();
    }

    public void CancelTab(TabModel tab)
    {
        // A tab can retain several native downloads. Cancel each one explicitly instead of assuming a
        // single operation per tab.
        foreach (var id in owners.Where(p => p.Value == tab).Select(p => p.Key).ToArray())
            if (operations.TryGetValue(id, out var operation))
            {
                operation.Cancel();
                Reconcile();
            }
    }

    public void ClearPrivate()
    {
        // Cancel does nothing for finished items, so every private row is dropped from the list
        // whatever its state.
        foreach (var item in Items.Where(i => i.IsPrivate).ToArray())
        {
            Cancel(item);
            Items.Remove(item);
        }
    }

    public static string UniquePath(string directory, string filename)
    {
        // Only the last name segment is kept, so the result lands directly in directory.
        filename = Path.GetFileName(filename);
        if (string.IsNullOrWhiteSpace(filename)) filename = "download";
        var path = Path.Combine(directory, filename);
        var counter = 1;
        // With report.pdf taken, this tries report (1).pdf, then report (2).pdf, until a free name
        // turns up.
        while (File.Exists(path))
            path = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(filename)} ({counter++}){Path.GetExtension(filename)}");
        return path;
    }
}
