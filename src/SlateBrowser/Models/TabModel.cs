/*
 * Holds one browser tab's bindable state, computes the status indicators shown for it, and
 * converts it to and from a persisted snapshot. The indicator properties have no backing fields,
 * so changes to Url, Pinned, Muted, PlayingAudio or Lifecycle must raise notifications for them by
 * hand. Snapshot keeps only identity, address, title, pin, mute, sleep protection, scroll and
 * zoom. Restore rebuilds a tab from that and sets RestoreViewport so the saved scroll and zoom can
 * be reapplied.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SlateBrowser.Services;
using System;

namespace SlateBrowser.Models;

public partial class TabModel : ObservableObject
{
    public Guid Id { get; init; } = Guid.NewGuid();

    [ObservableProperty] private string url = "slate:newtab";
    [ObservableProperty] private string title = "New tab";
    public bool IsPrivate { get; init; }
    [ObservableProperty] private double displayWidth = 180;
    [ObservableProperty] private bool pinned;
    [ObservableProperty] private bool protectedFromSleep;
    [ObservableProperty] private bool muted;
    [ObservableProperty] private bool playingAudio;
    [ObservableProperty] private bool downloading;
    [ObservableProperty] private bool busyOperation;
    [ObservableProperty] private bool selected;
    [ObservableProperty] private TabLifecycle lifecycle;
    [ObservableProperty] private string error = "";
    public string SourceText { get; set; } = null;
    public string SourceAddress { get; set; } = null;
    public bool AllowAdsOnce { get; set; }
    public string AdsAllowedPage { get; set; }
    [ObservableProperty] private Bitmap favicon;
    [ObservableProperty] private FaviconEntry cachedFavicon;
    [ObservableProperty] private string connection = "Site information";
    public string ConnectionDetails { get; set; } = "Connection details are unavailable.";
    [ObservableProperty] private int blockedRequests;
    public DateTimeOffset LastActive { get; set; } = DateTimeOffset.UtcNow;

    public bool IsLoadingIndicator => Lifecycle == TabLifecycle.Loading;
    /// <summary>
    /// The new-tab page never shows as sleeping, even when Cold or Sleeping.
    /// </summary>
    public bool IsSleepingIndicator => (Lifecycle == TabLifecycle.Cold || Lifecycle == TabLifecycle.Sleeping) && Url != "slate:newtab";
    /// <summary>
    /// Loading and sleeping take priority, so audio shows only when neither applies.
    /// </summary>
    public bool IsAudioIndicator => !IsLoadingIndicator && !IsSleepingIndicator && (PlayingAudio || Muted);
    /// <summary>
    /// Pinned is the lowest priority: it shows only when no loading, sleeping or audio state
    /// applies.
    /// </summary>
    public bool IsPinnedIndicator => !IsLoadingIndicator && !IsSleepingIndicator && !PlayingAudio && !Muted && Pinned;
    public bool IsCrashedIndicator => Lifecycle == TabLifecycle.Crashed;
    public bool HasIndicator => IsLoadingIndicator || IsSleepingIndicator || IsAudioIndicator || IsPinnedIndicator || IsCrashedIndicator;
    /// <summary>
    /// The first match wins: Loading, Sleeping, Error, Audio, Pinned. For example, a crashed tab
    /// that is playing audio shows "Error", because Error is checked before Audio.
    /// </summary>
    public string Badge => IsLoadingIndicator ? "Loading" : IsSleepingIndicator ? "Sleeping" : IsCrashedIndicator ? "Error" : IsAudioIndicator ? "Audio" : IsPinnedIndicator ? "Pinned" : "";
    public string AudioAction => Muted ? "Unmute tab" : "Mute tab";
    partial void OnUrlChanged(string value) => UpdateIndicators();
    partial void OnPinnedChanged(bool value) => UpdateIndicators();
    /// <summary>
    /// Muted also changes the mute menu text, so that property is notified as well.
    /// </summary>
    partial void OnMutedChanged(bool value) { UpdateIndicators(); OnPropertyChanged(nameof(AudioAction)); }
    partial void OnPlayingAudioChanged(bool value) => UpdateIndicators();
    partial void OnLifecycleChanged(TabLifecycle value) => UpdateIndicators();
    /// <summary>
    /// Raises a change event for every computed indicator, so bound views re-read them after any
    /// input changes.
    /// </summary>
    private void UpdateIndicators() { foreach(var p in new[]{nameof(Badge),nameof(IsLoadingIndicator),nameof(IsSleepingIndicator),nameof(IsAudioIndicator),nameof(IsPinnedIndicator),nameof(IsCrashedIndicator),nameof(HasIndicator)}) OnPropertyChanged(p);}
    public double RestoreScrollX { get; set; }
    public double RestoreScrollY { get; set; }
    public double RestoreZoom { get; set; } = 1;
    public bool RestoreViewport { get; set; }
    public TabSnapshot Snapshot()
    {
        // Privacy, lifecycle, favicon, error and blocked-request count are not saved, so a
        // restored tab starts with their defaults.
        return new TabSnapshot(Id, Url, Title, Pinned, Muted, ProtectedFromSleep, RestoreScrollX, RestoreScrollY, RestoreZoom);
    }

    public static TabModel Restore(TabSnapshot t)
    {
        return new TabModel
        {
            Id = t.Id,
            Url = t.Url,
            Title = t.Title,
            Pinned = t.Pinned,
            Muted = t.Muted,
            ProtectedFromSleep = t.Protected,
            RestoreScrollX = t.ScrollX,
            RestoreScrollY = t.ScrollY,
            RestoreZoom = t.Zoom <= 0 ? 1 : t.Zoom,
            RestoreViewport = true
        };
    }
}

/// <summary>
/// Scroll defaults to 0 and zoom to 1, so a snapshot built without them restores at the top at
/// normal zoom.
/// </summary>
public record TabSnapshot(
    Guid Id,
    string Url,
    string Title,
    bool Pinned,
    bool Muted,
    bool Protected,
    double ScrollX = 0,
    double ScrollY = 0,
    double Zoom = 1);
