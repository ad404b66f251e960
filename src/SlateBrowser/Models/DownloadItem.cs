/*
 * Observable model of one download. The generated State, Received, Total and CanResume properties
 * notify the derived IsActive, Details and Progress, so bound views refresh together. Snapshot
 * copies the stored fields into a DownloadRecord.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SlateBrowser.Models;

/// <summary>One download as the cards, the shelf and the store see it.</summary>
public partial class DownloadItem : ObservableObject
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string FilePath { get; init; } = "";
    public DateTimeOffset Started { get; init; } = DateTimeOffset.UtcNow;
    public bool IsPrivate { get; init; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActive), nameof(Details), nameof(Progress))] private string state = "In progress";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReceivedBytes), nameof(Details), nameof(Progress))] private long received;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalBytes), nameof(Details), nameof(Progress))] private long total;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActive))] private bool canResume;

    /// <summary>
    /// &amp;&amp; binds tighter than ||. The item is active when in progress, or when its state
    /// begins "Paused" and it can still resume.
    /// </summary>
    public bool IsActive => State == "In progress" || State.StartsWith("Paused") && CanResume;
    public long ReceivedBytes => Received;
    public long TotalBytes => Total;
    public string FileName => Path.GetFileName(FilePath);
    /// <summary>
    /// Received 512 of Total 2048 gives 25. An unknown Total of 0 gives 0 unless the state is
    /// Completed, which always shows 100.
    /// </summary>
    public double Progress => State == "Completed" ? 100 : Total > 0 ? Math.Clamp(Received * 100d / Total, 0, 100) : 0;
    public string Details => (State == "Completed" || Total <= 0 ? Size(Received) : $"{Size(Received)} of {Size(Total)}") + " · " + State;

    /// <summary>
    /// Uses binary units and picks the largest that fits: 3072 gives "3 KB", 1572864 gives "1.5
    /// MB", 512 gives "512 B".
    /// </summary>
    static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
        >= 1L << 10 => $"{bytes / 1024d:0} KB",
        _ => $"{bytes} B"
    };

    public DownloadRecord Snapshot() => new(Id, FilePath, State, Received, Total, Started);
}
