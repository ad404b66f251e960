/*
 * Declares immutable record types for saved session state and for browser data (bookmarks,
 * history, downloads, site permissions), plus enums for tab state and settings. A SessionSnapshot
 * holds its WindowSnapshots, and each WindowSnapshot holds its own TabSnapshot list and window
 * size, position and maximized flag.
 */
using System;
using System.Collections.Generic;

namespace SlateBrowser.Models;

// ── Session (persisted tab/window state for restore-on-startup) ────────
public record WindowSnapshot(Guid Id, Guid? SelectedTab, List<TabSnapshot> Tabs,
                              double Width = 1280, double Height = 850, int? X = null, int? Y = null,
                              bool Maximized = false);
public record SessionSnapshot(bool CleanExit, List<WindowSnapshot> Windows);

// ── Domain models ──────────────────────────────────────────────────────
public record Bookmark(long Id, string Title, string Url, string? Folder, long Position);
public record HistoryEntry(long Id, string Url, string? Title, DateTimeOffset Visited, long VisitCount);
public record DownloadRecord(Guid Id, string FilePath, string State, long Received, long Total, DateTimeOffset Started);
public record PermissionRecord(string Origin, string Kind, string State);

// ── Enumerations ───────────────────────────────────────────────────────
// Dormant (no browser controller yet) is the state a tab starts in.
public enum TabLifecycle { Dormant, Loading, Cold, Sleeping, Crashed, Visible, Ready, Active }
/// <summary>
/// An enum's default value is its first member, so an unassigned StartupMode is Continue and an
/// unassigned PerformanceMode is Balanced.
/// </summary>
public enum StartupMode { Continue, NewTab, SpecificPages }
public enum SearchEngine { SlateSearch, DuckDuckGo }
public enum PerformanceMode { Balanced, LowMemory, MaximumPerformance }
