/*
 * Builds this window's update and ad-shield flyouts, keeps the internal-page host in step with the
 * selected tab, and opens the source viewer and image tool windows. The update flyout binds to
 * BrowserApp.Updates, so its status, progress and button text follow that service's property
 * changes. Each shield action changes the selected tab or the shared BrowserApp.Settings, then
 * hides the flyout, recomputes the shield state and saves or reloads in the background through
 * Dialogs.Run. OnUiThread lets change handlers touch controls whichever thread raised them.
 */
#pragma warning disable CA2100
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SlateBrowser.Services;
using SlateBrowser.Engine;
using System;
using System.Net.Http;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using SlateBrowser.Models;

namespace SlateBrowser.Views;

public partial class BrowserWindow : Window
{
    private void InitializeUpdateChrome()
    {
        Button? button = this.FindControl<Button>("UpdateButton");
        // Text and visibility both come from the update service, so the button shows only while
        // the service's Visible is true.
        button.Bind(ContentControl.ContentProperty, new Binding("ButtonText") { Source = BrowserApp.Updates });
        button.Bind(IsVisibleProperty, new Binding("Visible") { Source = BrowserApp.Updates });
    }
    private void UpdateClick(object? sender, RoutedEventArgs e) => ShowUpdatePanel();
    public void ShowUpdatePanel()
    {
        UpdateService updater = BrowserApp.Updates;
        StackPanel panel = new() { Width = 330, Spacing = 14, Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "A fresh Slate", FontSize = 23, FontWeight = FontWeight.SemiBold });
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap }; status.Bind(TextBlock.TextProperty, new Binding("Status") { Source = updater });
        panel.Children.Add(status);
        ProgressBar bar = new() { Height = 5, Minimum = 0, Maximum = 100 }; bar.Bind(RangeBase.ValueProperty, new Binding("Progress") { Source = updater });
        panel.Children.Add(bar);
        panel.Children.Add(new TextBlock { Text = "Normal tabs, window layout and page positions will be saved. Finish any unsaved forms before restarting.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7 });
        // The lambda reads Ready again at click time, so one button does both steps even if its
        // label is behind; the returned task is discarded.
        Button action = Dialogs.Button(updater.Ready ? "Restart and finish update" : "Download update", () => _ = updater.Ready ? BrowserApp.RestartForUpdateAsync() : updater.EnsureAsync());
        // The label is set through OnUiThread, so a change raised off the UI thread is posted
        // before it touches the button.
        void Updated(object? _, System.ComponentModel.PropertyChangedEventArgs __) => OnUiThread(() => action.Content = updater.Ready ? "Restart and finish update" : "Download update");
        // Calling the handler once right away sets the label before the flyout is first shown.
        updater.PropertyChanged += Updated; Updated(null, new System.ComponentModel.PropertyChangedEventArgs(""));
        Flyout flyout = new() { Content = panel };
        // Unsubscribing on close stops the service from updating, and holding on to, a button in a
        // dismissed flyout.
        flyout.Closed += (_, __) => updater.PropertyChanged -= Updated;
        panel.Children.Add(action);
        // A hidden update button cannot anchor the flyout, so it falls back to the menu button.
        flyout.ShowAt(this.FindControl<Button>(updater.Visible ? "UpdateButton" : "MenuButton"));
    }

    private void BookmarkPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) { if (bookmarkDragging) ResetBookmarkDrag(); }
    private void BookmarkShortcut() => Dialogs.Run(this, BookmarkAsync);
    private void BookmarkManagerClick() => OpenManager("Bookmarks");
    /// <summary>
    /// The shield shows as on only with a selected tab whose page was not allowed once and whose
    /// site the blocker does not allow under the current settings.
    /// </summary>
    private void UpdateShield() => Vm.ShieldEnabled = Vm.SelectedTab is { } tab && !tab.AllowAdsOnce && !BrowserApp.Store.Blocker.IsAllowedSite(tab.Url, BrowserApp.Settings);
    private void ShieldClick(object? sender, RoutedEventArgs e)
    {
        TabModel? tab = Vm.SelectedTab;
        BrowserSettings settings = BrowserApp.Settings;
        StackPanel panel = new() { Width = 290, Spacing = 12, Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock { Text = "Slate Shield", FontSize = 19, FontWeight = FontWeight.SemiBold });
        // N0 adds group separators, so 1234 shows as "1,234" under an English culture; with no tab
        // the count is 0.
        panel.Children.Add(new TextBlock { Text = $"{tab?.BlockedRequests ?? 0:N0} requests blocked on this page" });
        Flyout flyout = new() { Content = panel };
        ToggleSwitch toggle = new() { Content = "Block ads and trackers", IsChecked = settings.AdBlockingEnabled };
        toggle.IsCheckedChanged += (_, _) =>
        {
            // IsChecked is a nullable bool, so an unset state counts as off.
            settings.AdBlockingEnabled = toggle.IsChecked == true;
            flyout.Hide(); UpdateShield();
            Dialogs.Run(this, BrowserApp.SaveSettingsAsync);
        };
        panel.Children.Add(toggle);
        string? site = AdBlockService.Site(tab?.Url ?? "");
        // Site-specific buttons appear only when there is a tab and Site finds a site in its URL.
        if (tab is not null && site is not null)
        {
            panel.Children.Add(Dialogs.Button("Allow ads on this page once", () =>
            {
                // Stores the page the one-time allowance applies to, then reloads so the page
                // loads again with the allowance in effect.
                tab.AllowAdsOnce = true; tab.AdsAllowedPage = tab.Url;
                flyout.Hide(); UpdateShield();
                Dialogs.Run(this, Coordinator.ReloadAsync);
            }));
            // The label reflects the list when the flyout opens; the click below toggles
            // membership.
            panel.Children.Add(Dialogs.Button(settings.AllowedAdSites.Contains(site) ? "Block ads and trackers on this site" : "Allow ads and trackers on this site", () =>
            {
                // Remove returns false when the site is absent, and only then is it added, so each
                // click flips the site's state.
                if (!settings.AllowedAdSites.Remove(site)) settings.AllowedAdSites.Add(site);
                flyout.Hide(); UpdateShield();
                Dialogs.Run(this, BrowserApp.SaveSettingsAsync);
            }));
            panel.Children.Add(Dialogs.Button("This site settings", () =>
            {
                flyout.Hide();
                // Escaping the site keeps characters such as & or ? from breaking the query
                // string; the title is set on the tab AddTab returns.
                AddTab(InternalPages.Url("Site settings") + "?site=" + Uri.EscapeDataString(site), true).Title = "Site settings - " + site;
            }));
        }
        panel.Children.Add(new TextBlock
        {
            Text = "EasyList, EasyPrivacy, StevenBlack and HaGeZi Pro Mini. Some ads, including ads mixed into video streams, may still appear.",
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Opacity = 0.7
        });
        flyout.ShowAt(this.FindControl<Button>("ShieldButton")!);
    }
    /// <summary>Runs an update on the UI thread, now when already there.</summary>
    private static void OnUiThread(Action action)
    {
        // Running inline keeps the order of calls on the UI thread; otherwise the action is posted
        // and runs after this returns.
        if (Dispatcher.UIThread.CheckAccess()) action(); else Dispatcher.UIThread.Post(action);
    }
    private void UpdateInternalPage()
    {
        string url = Vm.SelectedTab?.Url ?? "";
        string? name = InternalPages.Name(url);
        // The key is empty for every non-internal URL, so moving between ordinary pages or staying
        // on the same internal URL skips the rebuild and keeps the current page's state.
        string key = name is null ? "" : url;
        if (key == internalPageKey) return;
        internalPageKey = key;
        // A null name clears the host.
        ManagerHost.Content = name is null ? null : new ManagerPage(this, name, InternalPages.Site(url));
    }
    public void OpenSource(string text, string url)
    {
        var source = new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, monospace"), FontSize = 12 };
        // Show(this) makes the viewer a window owned by the browser window.
        new Window { Title = "Source - " + url, Width = 960, Height = 720, Content = source }.Show(this);
    }
    private void ImageToolClick(object? sender, RoutedEventArgs e)
    {
        // Only one image tool exists at a time; another click brings the open one to the front.
        if (imageTool is not null) { imageTool.Activate(); return; }
        imageTool = new ImageToolWindow(this);
        // Clearing the field on close lets the next click create a fresh window.
        imageTool.Closed += (_, _) => imageTool = null;
        imageTool.Show();
    }
}
