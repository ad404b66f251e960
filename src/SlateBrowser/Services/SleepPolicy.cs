using SlateBrowser.Models;

namespace SlateBrowser.Services;

/// <summary>Which tabs may sleep, as the Settings page states it.</summary>
public static class SleepPolicy
{
    public static bool Eligible(TabModel tab, BrowserSettings settings, DateTimeOffset now, bool manual)
    {
        if (tab.Selected || tab.PlayingAudio || tab.Downloading || tab.ProtectedFromSleep || tab.BusyOperation
            || tab.Pinned && settings.ProtectPinned) return false;
        if (manual) return true;
        if (settings.SleepMinutes <= 0) return false;
        double minutes = settings.PerformanceMode switch
        {
            PerformanceMode.LowMemory => settings.SleepMinutes / 2d,
            PerformanceMode.MaximumPerformance => settings.SleepMinutes * 2d,
            _ => settings.SleepMinutes
        };
        return now - tab.LastActive >= TimeSpan.FromMinutes(minutes);
    }
}
