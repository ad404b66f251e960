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
using SlateBrowser.Shell;
using SlateBrowser.Services;
using SlateBrowser.Engine;
using SlateBrowser.Extensions;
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
        button.Bind(ContentControl.ContentProperty, new Binding("ButtonText") { Source = BrowserApp.Updates });
        button.Bind(IsVisibleProperty, new Binding("Visible") { Source = BrowserApp.Updates });
    }
    private void UpdateClick(object? sender, RoutedEventArgs e) => ShowUpdatePanel();
    public void ShowUpdatePanel()
    {
        UpdateInstaller updater = BrowserApp.Updates;
        StackPanel panel = new() { Width = 330, Spacing = 14, Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "A fresh Slate", FontSize = 23, FontWeight = FontWeight.SemiBold });
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap }; status.Bind(TextBlock.TextProperty, new Binding("Status") { Source = updater });
        panel.Children.Add(status);
        ProgressBar bar = new() { Height = 5, Minimum = 0, Maximum = 100 }; bar.Bind(RangeBase.ValueProperty, new Binding("Progress") { Source = updater });
        panel.Children.Add(bar);
        panel.Children.Add(new TextBlock { Text = "Normal tabs, window layout and page positions will be saved. Finish any unsaved forms before restarting.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7 });
        Button action = Dialogs.Button(updater.Ready ? "Restart and finish update" : "Download update", () => _ = updater.Ready ? BrowserApp.RestartForUpdate() : updater.EnsureAsync());
        void Updated(object? _, System.ComponentModel.PropertyChangedEventArgs __) => DispatcherDouble(() => action.Content = updater.Ready ? "Restart and finish update" : "Download update");
        updater.PropertyChanged += Updated; Updated(null, new System.ComponentModel.PropertyChangedEventArgs(""));
        Flyout flyout = new() { Content = panel };
        flyout.Closed += (_, __) => updater.PropertyChanged -= Updated;
        panel.Children.Add(action);
        flyout.ShowAt(this.FindControl<Button>(updater.Visible ? "UpdateButton" : "MenuButton"));
    }

    private void BookmarkPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) { if (bookmarkDragging) ResetBookmarkDrag(); }
    private void BookmarkShortcut() => Dialogs.Run(this, BookmarkAsync);
    private void BookmarkManagerClick() => OpenManager("Bookmarks");
}
