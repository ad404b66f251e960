/*
 * Shows an image search page in an embedded WebView2 beside a preview panel, and lets the user
 * load, edit, copy and save a picked image. The constructor builds the layout and waits for the
 * native host to be ready before InitializeAsync creates the controller. A script injected into
 * the search pages sends clicked image URLs and arrow-key paging back as web messages. SelectAsync
 * downloads the chosen image, Display decodes it into the shared bitmap and edited bytes, and the
 * edit, save and expand actions work from those bytes. A generation counter makes superseded work
 * ignore its results, and the action buttons stay disabled while a download or an edit runs.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Reflection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using SlateBrowser.Engine;
using SlateBrowser.Services;

namespace SlateBrowser.Views;

public sealed class ImageToolWindow : Window
{
    private readonly BrowserWindow owner;
    private readonly NativeBrowserHost host = new();
    private readonly TextBox query;
    private readonly ComboBox provider;
    private readonly TextBlock status;
    private readonly TextBlock caption;
    private readonly Image preview;
    private readonly Slider tolerance;
    private readonly TextBlock pageLabel;
    /// <summary>
    /// Cancelled when the window closes. Selection tokens are linked to it and background removal
    /// uses it directly, so closing stops any work still running.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Replaced on each new selection, which cancels the previous download.
    /// </summary>
    private CancellationTokenSource? selection;
    private CoreWebView2Controller? controller;
    private RequestBlocker? blocker;
    private Bitmap? bitmap;
    /// <summary>
    /// original holds the last downloaded bytes and is always the input to background removal.
    /// edited holds whatever Display last showed, and Save and Expand use it.
    /// </summary>
    private byte[]? original, edited;
    /// <summary>
    /// generation grows with each selection so async completions can tell whether they are still
    /// current. processing and loading track edits and downloads so that neither re-enables the
    /// buttons while the other runs.
    /// </summary>
    private string? source; private int page = 1, generation; private bool closed, processing, loading;
    /// <summary>
    /// Buttons that need an image. They start disabled and are switched on and off together.
    /// </summary>
    private readonly List<Button> imageActions = [];

    public ImageToolWindow(BrowserWindow owner)
    {
        this.owner = owner;
        Title = "Image Studio"; Width = 1280; Height = 820; MinWidth = 820; MinHeight = 520; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        query = new TextBox { PlaceholderText = "Search images", Width = 360, Margin = new Thickness(4,2), VerticalContentAlignment = VerticalAlignment.Center };
        query.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; page = 1; Navigate(); } };
        provider = new ComboBox { ItemsSource = new[] { "Google Images", "ImageFinder" }, SelectedIndex = 0, Margin = new Thickness(4,2), VerticalAlignment = VerticalAlignment.Center };
        provider.SelectionChanged += (_, _) => { page = 1; Navigate(); };
        pageLabel = new TextBlock { Text = "Page 1", Margin = new Thickness(6,0), VerticalAlignment = VerticalAlignment.Center };
        status = new TextBlock { Text = "Search for images, then click one to preview it.", TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(4,8) };
        caption = new TextBlock { Text = "No image selected", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4,0,4,8) };
        preview = new Image { Stretch = Stretch.Uniform };
        tolerance = new Slider { Minimum = 0, Maximum = 100, Value = 24, Margin = new Thickness(4,0) };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8,6), Children = { query, provider, Button("‹", () => MovePage(-1)), pageLabel, Button("›", () => MovePage(1)) } };
        var actions = new WrapPanel { Children = {
            ImageButton("Remove background", RemoveBackgroundAsync),
            ImageButton("Restore original", () => { Display(original!); status.Text = "Original restored."; return Task.CompletedTask; }),
            ImageButton("Copy", async () => { await Clipboard!.SetBitmapAsync(bitmap!); status.Text = "Image copied."; }),
            ImageButton("Save PNG", SaveAsync),
            ImageButton("Expand", () => { Expand(); return Task.CompletedTask; }) } };
        var label = new TextBlock { Text = "Background tolerance", Margin = new Thickness(4,8,4,0) };
        var frame = new Border { Background = Brush.Parse("#E4EAF3"), CornerRadius = new CornerRadius(9), Padding = new Thickness(10), Child = preview };
        // DockPanel docks children in order, so status sits lowest, with actions, tolerance and
        // label stacked above it. The frame is the last child and is not docked, so it fills the
        // remaining middle.
        DockPanel.SetDock(caption, Dock.Top); foreach (Control c in new Control[] { status, actions, tolerance, label }) DockPanel.SetDock(c, Dock.Bottom);
        var panel = new DockPanel { Width = 380, Margin = new Thickness(10), Children = { caption, status, actions, tolerance, label, frame } };
        DockPanel.SetDock(toolbar, Dock.Top); DockPanel.SetDock(panel, Dock.Right);
        // host comes last, so the web view fills everything left of the side panel.
        Content = new DockPanel { Children = { toolbar, panel, host } };
        // Tunnel routing lets the window see Alt+Left/Right before the focused control, including
        // the query box, handles it.
        AddHandler(KeyDownEvent, (_, e) => { if (e.KeyModifiers == KeyModifiers.Alt && e.Key is Key.Left or Key.Right) { e.Handled = true; MovePage(e.Key == Key.Left ? -1 : 1); } }, RoutingStrategies.Tunnel);
        // Start unsubscribes itself, so the controller is created only once even if Ready fires
        // again.
        void Start() { host.Ready -= Start; Run(InitializeAsync); }
        host.Ready += Start;
        host.Resized += () => { if (controller != null) controller.Bounds = host.ClientBounds; };
        Closed += (_, _) => { closed = true; lifetime.Cancel(); selection?.Cancel(); controller?.Close(); blocker?.Dispose(); bitmap?.Dispose(); };
    }

    private static Button Button(string label, Action action)
    {
        var b = new Button { Content = label, Padding = new Thickness(13,8), Margin = new Thickness(4,2), CornerRadius = new CornerRadius(9) };
        b.Click += (_, _) => action(); return b;
    }

    /// <summary>
    /// Sends the action through Run so that failures become status text. The button is registered
    /// disabled until Display shows an image.
    /// </summary>
    private Button ImageButton(string label, Func<Task> action)
    {
        var b = Button(label, () => Run(action));
        b.IsEnabled = false; imageActions.Add(b); return b;
    }

    /// <summary>
    /// async void so event handlers can call it. Cancellation is silent, InvalidDataException shows
    /// its own message, and other errors show a generic hint unless the window has closed.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closed) status.Text = ex is InvalidDataException ? ex.Message : "That image could not be opened. Try its larger preview or another image."; }
    }
    /// <summary>
    /// Pages only when there is a query, and clamps the page to 1..20. From page 20, moving forward
    /// stays at 20 and simply reloads.
    /// </summary>
    private void MovePage(int direction) { if (query.Text?.Trim().Length > 0) { page = Math.Clamp(page + direction, 1, 20); Navigate(); } }
    private void Navigate()
    {
        // Before the controller exists this does nothing. InitializeAsync calls Navigate again
        // once it is ready, so a query typed earlier still runs.
        if (controller == null || string.IsNullOrWhiteSpace(query.Text)) return;
        string q = Uri.EscapeDataString(query.Text.Trim());
        pageLabel.Text = "Page " + page;
        // The first provider pages by result offset, 20 results per page, so page 3 starts at 40.
        // The second provider takes the page number directly.
        controller.CoreWebView2.Navigate(provider.SelectedIndex == 0 ? $"https://www.google.com/search?udm=2&q={q}&start={(page-1)*20}" : $"https://imagefinder.example/search?type=images&q={q}&page={page}");
        status.Text = "Click an image to preview. Alt + Left / Right changes pages.";
    }
    /// <summary>
    /// Accepts only absolute https URLs on the three search hosts. It is used to drop web messages
    /// from any other page.
    /// </summary>
    private static bool IsSearchOrigin(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host is "www.google.com" or "google.com" or "imagefinder.example";
    private async Task InitializeAsync()
    {
        var environment = await owner.BrowserApp.Environment.GetAsync();
        var options = environment.CreateCoreWebView2ControllerOptions(); options.IsInPrivateModeEnabled = owner.Vm.IsPrivate; options.ProfileName = owner.Vm.IsPrivate ? "SlatePrivate" : "Default";
        // If the window closed while the controller was being created, the new controller is
        // closed at once and not stored.
        var created = await environment.CreateCoreWebView2ControllerAsync(host.Handle, options); if (closed) { created.Close(); return; } controller = created; controller.Bounds = host.ClientBounds; var core = controller.CoreWebView2;
        await BrowserIdentity.ApplyAsync(core);
        core.Settings.AreHostObjectsAllowed = false;
        // Permissions are denied without being saved. External schemes and downloads are
        // cancelled. New windows open as owner tabs only when they are user-initiated and allowed
        // by ImageToolService. Navigations that are neither https nor about:blank are cancelled.
        core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; e.SavesInProfile = false; };
        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        core.DownloadStarting += (_, e) => { e.Cancel = true; status.Text = "Use Save PNG in the image panel."; };
        core.NewWindowRequested += (_, e) => { e.Handled = true; if (e.IsUserInitiated && ImageToolService.AllowedUrl(e.Uri)) owner.AddTab(e.Uri, true); };
        core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith("https://") && e.Uri != "about:blank") e.Cancel = true; };
        // Each request is checked against the shared blocker, using the current page as context.
        blocker = new RequestBlocker(core, (u,t) => owner.BrowserApp.Store.Blocker.ShouldBlock(u, core.Source, owner.BrowserApp.Settings, false, t), static () => { }); await blocker.InitializeAsync();
        core.WebMessageReceived += (_, e) =>
        {
            // Both the message's origin and the page currently shown must be a search host.
            if (!IsSearchOrigin(e.Source) || !IsSearchOrigin(core.Source)) return;
            try
            {
                // Messages longer than 8,388,608 characters are ignored before parsing.
                if (e.WebMessageAsJson.Length > 8_388_608) return;
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                // A pageDirection message moves one page in the direction of its sign. Any other
                // message must carry url and title, and a malformed one is swallowed by the catch
                // below.
                if (document.RootElement.TryGetProperty("pageDirection", out var direction)) MovePage(direction.GetInt32() < 0 ? -1 : 1);
                else
                {
                    string? image = document.RootElement.GetProperty("url").GetString();
                    string title = document.RootElement.GetProperty("title").GetString() ?? "Selected image";
                    if (image != null) Run(() => SelectAsync(image, title));
                }
            }
            catch { }
        };
        // Runs in every document but acts only on the search hosts. Arrow keys outside text fields
        // post a page direction. Clicks on images at least 60 by 60 pixels post a URL: a
        // data-fallback attribute first, then the enclosing link's imgurl parameter over the image
        // source, with blob URLs skipped. On the second provider the click's default action is
        // also suppressed.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("(() => {\n  if (!['www.google.com','google.com','imagefinder.example'].includes(location.hostname)) return;\n  document.addEventListener('keydown', e => {\n    if (!['ArrowLeft','ArrowRight'].includes(e.key) || e.target.closest?.('input,textarea,[contenteditable=\"true\"]')) return;\n    e.preventDefault(); window.chrome.webview.postMessage({pageDirection:e.key==='ArrowLeft'?-1:1});\n  },true);\n  document.addEventListener('click', e => {\n    const img = e.target.closest?.('img');\n    if (!img || img.clientWidth < 60 || img.clientHeight < 60) return;\n    let url = img.getAttribute('data-fallback') || img.currentSrc || img.src;\n    try { const link = new URL(img.closest('a')?.href || '', location.href); url = link.searchParams.get('imgurl') || url; } catch {}\n    if (!url || url.startsWith('blob:')) return;\n    if (location.hostname === 'imagefinder.example') e.preventDefault();\n    window.chrome.webview.postMessage({url, title: (img.alt || 'Selected image').slice(0,180)});\n  }, true);\n})();");
        // Puts a preview command first on the context menu, but only for images that have a source
        // URI.
        core.ContextMenuRequested += (_, e) => { if (e.ContextMenuTarget.Kind != CoreWebView2ContextMenuTargetKind.Image || !e.ContextMenuTarget.HasSourceUri) return; string url = e.ContextMenuTarget.SourceUri; var item = core.Environment.CreateContextMenuItem("Preview in Image Studio", null!, CoreWebView2ContextMenuItemKind.Command); item.CustomItemSelected += (_, _) => Run(() => SelectAsync(url, "Selected image")); e.MenuItems.Insert(0, item); };
        // With no query yet, the page opens the first provider's image search start page.
        if (!string.IsNullOrWhiteSpace(query.Text)) Navigate(); else core.Navigate("https://www.google.com/imghp");
    }
    private async Task SelectAsync(string url, string title)
    {
        // Cancels and disposes the prior selection, links a new token to the window lifetime, and
        // bumps generation so older completions see id != generation.
        selection?.Cancel(); selection?.Dispose(); selection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); int id = ++generation; var token = selection.Token; loading = true; foreach (var a in imageActions) a.IsEnabled = false; status.Text = "Opening image..."; byte[] data;
        try { data = await ImageToolService.LoadAsync(url, token); }
        catch { if (!closed && id == generation && edited != null) foreach (var a in imageActions) a.IsEnabled = !processing; throw; }
        finally { if (id == generation) loading = false; }
        // A title longer than 100 characters is cut to 100 and followed by an ellipsis.
        if (closed || id != generation) return; original = data; source = url; caption.Text = title.Length > 100 ? title[..100] + "..." : title; Display(data); status.Text = $"{bitmap!.PixelSize.Width} x {bitmap.PixelSize.Height} pixels. Ready to copy, edit or save.";
    }
    private void Display(byte[] bytes)
    {
        // The new bitmap is decoded and shown before the old one is disposed, so the preview never
        // points at a disposed bitmap.
        edited = bytes; var next = new Bitmap(new MemoryStream(bytes)); preview.Source = next; bitmap?.Dispose(); bitmap = next; foreach (var a in imageActions) a.IsEnabled = !processing;
    }
    private async Task RemoveBackgroundAsync()
    {
        if (original == null || processing) return;
        // Generation, the source bytes and the tolerance are captured before awaiting. The cast
        // truncates, so a slider value of 24.7 becomes 24.
        int id = generation; byte[] data = original; int amount = (int)tolerance.Value; processing = true;
        foreach (var a in imageActions) a.IsEnabled = false;
        status.Text = "Removing the background locally...";
        // Runs on the thread pool, and the result is shown only if no newer image was selected
        // meanwhile. original is untouched, so retrying with another tolerance starts again from
        // the downloaded image.
        try { var r = await Task.Run(() => ImageToolService.RemoveBackground(data, amount, lifetime.Token), lifetime.Token); if (!closed && generation == id) { Display(r); status.Text = "Background removed. Adjust tolerance or restore the original anytime."; } }
        finally { processing = false; if (!closed && edited != null && !loading) foreach (var a in imageActions) a.IsEnabled = true; }
    }
    private async Task SaveAsync()
    {
        // edited is captured before the picker opens, so an edit made while the dialog is open
        // does not change what gets saved.
        if (edited == null) return; var data = edited; var file = await StorageProvider.SaveFilePickerAsync(new() { Title="Save image", SuggestedFileName="Slate-image.png", DefaultExtension="png", FileTypeChoices=new FilePickerFileType[]{new("PNG image"){Patterns=new[]{"*.png"}}} }); if (file == null) return;
        // SetLength(0) truncates an existing file so no old bytes remain after the new data.
        await using var stream = await file.OpenWriteAsync(); stream.SetLength(0); await stream.WriteAsync(data); status.Text = "Image saved.";
    }
    private void Expand()
    {
        // Decodes its own bitmap, which is disposed when this window closes, so it does not depend
        // on the panel's bitmap that Display may replace.
        if (edited == null) return; Bitmap large = new(new MemoryStream(edited)); var w = new Window { Title="Image preview", Width=1000, Height=750, Background=Brush.Parse("#E4EAF3"), Content=new Image{Source=large,Stretch=Stretch.Uniform,Margin=new Thickness(20)} };
        w.WindowStartupLocation=WindowStartupLocation.CenterOwner; w.Closed += (_,_) => large.Dispose(); w.Show(this);
    }
}
