/*
 * Holds the bindable state of one browser window: its tabs and selected tab, address text,
 * navigation and loading flags, the download shelf, the error banner and tab-strip scrolling. The
 * toolkit's source generator turns each ObservableProperty field into a public property that
 * raises change notifications. Snapshot copies this state, with a caller-given size, into a
 * WindowSnapshot.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SlateBrowser.Models;

namespace SlateBrowser.ViewModels;

public partial class BrowserWindowViewModel : ObservableObject
{
    public bool IsPrivate { get; init; }
    /// <summary>
    /// Computed with no change notification, which holds because IsPrivate is init-only.
    /// </summary>
    public string WindowTitle => IsPrivate ? "Slate Browser · Private" : "Slate Browser";
    /// <summary>
    /// Each instance gets a fresh Guid unless an object initializer supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public ObservableCollection<TabModel> Tabs { get; } = [];
    [ObservableProperty] private TabModel? selectedTab;
    [ObservableProperty] private string address = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool canGoBack;
    [ObservableProperty] private bool canGoForward;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool newTabVisible = true, managerVisible, downloadsActive;
    [ObservableProperty] private string downloadStatus = "";
    [ObservableProperty] private bool downloadShelfVisible, shieldEnabled = true;
    [ObservableProperty] private double downloadProgress;
    [ObservableProperty] private bool downloadsIndeterminate;
    [ObservableProperty] private bool errorVisible, tabsOverflow, canScrollTabsLeft, canScrollTabsRight;
    [ObservableProperty] private string error = "";
    [ObservableProperty] private bool showBookmarks = true;
    [ObservableProperty] private double tabStripMaxWidth = 1040;

    /// <summary>
    /// Tabs are captured in collection order; the selected id is null when no tab is selected, and
    /// the last three arguments are always null, null and false.
    /// </summary>
    public WindowSnapshot Snapshot(double width, double height) => new(Id, SelectedTab?.Id, Tabs.Select(t => t.Snapshot()).ToList(), width, height, null, null, false);
}
