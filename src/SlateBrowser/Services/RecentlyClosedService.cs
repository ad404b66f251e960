/*
 * Keeps snapshots of closed non-private tabs, capped at 25 with the oldest dropped first. Pop
 * returns the newest one, and Restore and Snapshot load and copy the list for saving.
 */
using SlateBrowser.Models;

namespace SlateBrowser.Services;

/// <summary>The most recently closed tabs of normal windows, newest last.</summary>
public sealed class RecentlyClosedService
{
    const int Limit = 25;
    readonly List<TabSnapshot> closed = [];

    public void Push(TabModel tab)
    {
        if (tab.IsPrivate) return;
        closed.Add(tab.Snapshot());
        if (closed.Count > Limit) closed.RemoveAt(0);
    }
    public TabSnapshot? Pop()
    {
        if (closed.Count == 0) return null;
        var last = closed[^1];
        closed.RemoveAt(closed.Count - 1);
        return last;
    }
    public void Restore(List<TabSnapshot> saved) { closed.Clear(); closed.AddRange(saved.TakeLast(Limit)); }
    public List<TabSnapshot> Snapshot() => [.. closed];
}
