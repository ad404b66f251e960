/*
 * Runs a browser window in Tor mode. It builds a toolbar, an address box, a native browser host, a
 * text message panel and a status line. Navigation goes through a TorPage that is created on first
 * use. Typed input is normalised and checked, then held in pendingUrl until the host has a handle
 * and the page has finished initialising. Session changes are posted to the UI thread to refresh
 * the status line, and ShowMessage swaps the native view for text. ClearIdentityAsync disposes
 * both the page still being built and the current page, so the next navigation starts with a fresh
 * TorPage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace SlateBrowser.Tor;

public sealed class TorWindow : Window
{
    private readonly TorApplication app;
    private readonly Engine.NativeBrowserHost host;
    private readonly TextBox address;
    private readonly TextBlock status, message;
    /// <summary>
    /// Stays null until the first successful navigation creates it, and ClearIdentityAsync sets it
    /// back to null.
    /// </summary>
    private TorPage? page;
    private Button? shieldButton;
    /// <summary>
    /// The initializing flag blocks a second TorPage from being built while one is pending. The
    /// task and the page under construction are kept so ClearIdentityAsync can dispose the page and
    /// await the task.
    /// </summary>
    private bool initializing;
    private Task? initialization;
    private TorPage? initializingPage;
    /// <summary>
    /// Set when the window closes, so an initialisation that finishes later disposes its page
    /// instead of attaching it.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Holds the latest accepted URL that has not been navigated yet, and is replayed when the host
    /// becomes ready.
    /// </summary>
    private string? pendingUrl;

    public TorWindow(TorApplication app)
    {
        this.app = app;
        Title = "Slate Tor";
        Width = 1180; Height = 800; MinWidth = 520; MinHeight = 360;
        Background = Brush.Parse("#F4F2F8");
        host = new Engine.NativeBrowserHost();
        address = new TextBox { PlaceholderText = "Search with DuckDuckGo or enter address", Height = 30, MinHeight = 0,
            FontSize = 13, Padding = new(12, 4), Margin = new(6, 0), CornerRadius = new(15),
            VerticalContentAlignment = VerticalAlignment.Center };
        // Only Enter triggers navigation. Marking the key handled stops it from propagating, and
        // Run turns any exception into an on-screen message.
        address.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Run(() => NavigateAsync(address.Text ?? ""));
        };
        status = new TextBlock { FontSize = 12, Margin = new(12, 4), Foreground = Brush.Parse("#414752") };
        message = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap, FontSize = 14,
            Margin = new(32, 24), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        // Kept in a field because UpdateShield recolours its icon and ShowShield anchors its
        // flyout to it.
        shieldButton = NavButton("M 8,0 L 15,3 L 14,10 Q 12,14 8,17 Q 4,14 2,10 L 1,3 Z", ShowShield, "Slate Shield");
        // Column 3 is the only star column, so the address box takes all width left over by the
        // fixed buttons.
        var toolbar = new Grid
        {
            ColumnDefinitions = new("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto"), Margin = new(5, 4),
            Children =
            {
                At(NavButton("M 7,1 L 1,7 L 7,13 M 1,7 L 14,7", () => page?.Core?.GoBack(), "Back"), 0),
                At(NavButton("M 7,1 L 13,7 L 7,13 M 0,7 L 13,7", () => page?.Core?.GoForward(), "Forward"), 1),
                At(NavButton("M 13,5 A 6,6 0 1 0 13,10 M 13,0 L 13,5 L 8,5", () => page?.Core?.Reload(), "Reload"), 2),
                At(address, 3),
                At(NavButton("M 4.5,4.5 A 3.5,3.5 0 1 1 11.5,4.5 A 3.5,3.5 0 1 1 4.5,4.5 M 1,15 Q 8,5 15,15", () => Run(app.NewIdentityAsync), "New identity"), 4),
                At(shieldButton, 5),
                At(NavButton("M 8,1 A 7,7 0 1 1 8,15 A 7,7 0 1 1 8,1 M 8,7 L 8,12 M 8,4 L 8,5", ShowDetails, "Tor connection details"), 6),
                At(NavButton("M 8,1 L 8,15 M 1,8 L 15,8", () => app.NewWindow(), "New Tor window"), 7)
            }
        };
        // The host and the message viewer share one cell, so toggling their visibility decides
        // which one shows.
        var content = new Panel { Children = { host, new ScrollViewer { Content = message } } };
        Grid.SetRow(content, 1);
        Grid.SetRow(status, 2);
        Content = new Grid { RowDefinitions = new("Auto,*,Auto"), Children = { toolbar, content, status } };

        // Replays a URL that NavigateAsync stored while the host handle was still 0.
        host.Ready += () => { if (pendingUrl is { } url) Run(() => NavigateAsync(url)); };
        host.Resized += ResizeHost;
        app.Session.Changed += SessionChanged;
        // Unsubscribing here stops the session from calling UpdateStatus on a window that has
        // closed.
        Closed += (_, _) =>
        {
            closed = true;
            app.Session.Changed -= SessionChanged;
            app.WindowClosed(this);
        };
        UpdateStatus();
    }

    /// <summary>
    /// Sets the grid column and returns the same control, so it can be used inside a collection
    /// initializer.
    /// </summary>
    private static T At<T>(T control, int column)
        where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    private Button NavButton(string data, Action action, string name)
    {
        var button = new Button { Classes = { "nav" },
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Foreground = Brush.Parse("#414752"),
            Width = 32, Height = 30, Padding = new(), BorderThickness = new(),
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = StreamGeometry.Parse(data),
                Stroke = Brush.Parse("#414752"), StrokeThickness = 1.25,
                Width = 15, Height = 15
            }
        };
        ToolTip.SetTip(button, name);
        // The hover tint goes on the template's first visual child, and only if that child is a
        // Border. Before the template is applied there is no child and nothing changes.
        button.PointerEntered += (_, _) =>
        {
            if (button.GetVisualChildren().FirstOrDefault() is Border border)
                border.Background = Brush.Parse("#354C7833");
        };
        button.PointerExited += (_, _) =>
        {
            if (button.GetVisualChildren().FirstOrDefault() is Border border)
                border.Background = Brushes.Transparent;
        };
        button.Click += (_, _) => action();
        return button;
    }

    private void UpdateShield()
    {
        var blocker = app.Blocker;
        // With no page loaded yet, the check falls back to the address text and then to
        // about:blank. A site counts as shielded when the blocker does not allow it.
        var shielded = !blocker.IsAllowedSite(page?.Core?.Source ?? address.Text ?? "about:blank",
            app.FilterSettings);
        if (shieldButton?.Content is Avalonia.Controls.Shapes.Path path)
            path.Stroke = Brush.Parse(shielded ? "#247B62" : "#9299A5");
        if (shieldButton is not null) ToolTip.SetTip(shieldButton,
            shielded ? "Slate Shield: on" : "Slate Shield: off for this page");
    }

    public void RefreshShield()
    {
        UpdateShield();
        // After the icon is recoloured, the page reloads its filters and then reloads itself so
        // the new rules apply to the current content.
        Run(async () =>
        {
            if (page is not null) { await page.RefreshFiltersAsync(); page.Core?.Reload(); }
        });
    }

    private void ShowShield()
    {
        var panel = new StackPanel { Width = 290, Spacing = 12, Margin = new(8) };
        panel.Children.Add(new TextBlock { Text = "Slate Shield", FontSize = 19,
            FontWeight = FontWeight.SemiBold });
        // With the N0 format, 1234 blocked requests show as "1,234" under an English culture.
        panel.Children.Add(new TextBlock { Text = $"{page?.BlockedRequests ?? 0:N0} requests blocked on this page" });
        var flyout = new Flyout { Content = panel };
        var toggle = new ToggleSwitch { Content = "Block ads and trackers",
            IsChecked = app.FilterSettings.AdBlockingEnabled };
        toggle.IsCheckedChanged += (_, _) =>
        {
            // IsChecked is nullable, so only an explicit true turns blocking on.
            app.FilterSettings.AdBlockingEnabled = toggle.IsChecked == true;
            flyout.Hide();
            app.RefreshShields();
        };
        panel.Children.Add(toggle);
        // When no site can be taken from the current address, the per-site button is left out.
        var site = Services.AdBlockService.Site(page?.Core?.Source ?? address.Text ?? "");
        if (site is not null)
        {
            var siteButton = new Button { Content = app.FilterSettings.AllowedAdSites.Contains(site)
                ? "Block ads and trackers on this site" : "Allow ads and trackers on this site" };
            siteButton.Click += (_, _) =>
            {
                // Remove returns false when the site is absent, and the site is then added. Each
                // click therefore flips the site in or out of the allow list.
                if (!app.FilterSettings.AllowedAdSites.Remove(site)) app.FilterSettings.AllowedAdSites.Add(site);
                flyout.Hide();
                app.RefreshShields();
            };
            panel.Children.Add(siteButton);
        }
        panel.Children.Add(new TextBlock
        {
            Text = "EasyList + EasyPrivacy. Changes apply to Tor windows for this session. Tor routing and leak protection stay enabled.",
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Opacity = 0.7
        });
        flyout.ShowAt(shieldButton);
    }

    private void ResizeHost()
    {
        var bounds = host.ClientBounds;
        // Skips bounds of one pixel or less, such as while the host is collapsed, so the page is
        // never sized to nothing.
        if (bounds.Width <= 1 || bounds.Height <= 1) return;
        page?.Resize(bounds);
        // Avalonia can decide not to Arrange the hidden host after showing it; reassert its bounds.
        Dispatcher.UIThread.Post(() =>
        {
            var bounds = host.ClientBounds;
            if (bounds.Width > 1 && bounds.Height > 1) page?.Resize(bounds);
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Because this is async void, exceptions from the action are caught here and shown as a
    /// message rather than left to the dispatcher.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception exception) { ShowMessage(exception.Message); }
    }

    /// <summary>
    /// Posting means Changed can be raised from any thread without touching controls off the UI
    /// thread.
    /// </summary>
    private void SessionChanged() => Dispatcher.UIThread.Post(UpdateStatus);

    private void UpdateStatus()
    {
        status.Text = $"Slate Tor  ·  {app.Session.Status}";
        // If the gateway is not ready, any page load is stopped so no request goes out without
        // Tor.
        if (!app.Session.Gateway.Ready && page is not null) page.Core?.Stop();
    }

    public void ShowMessage(string text)
    {
        message.Text = text;
        message.IsVisible = true;
        host.IsVisible = false;
        // The page's Controller is hidden along with the host so that the message panel is what
        // shows.
        if (page?.Controller is not null) page.Controller.IsVisible = false;
    }

    private void ShowDetails() => ShowMessage(
        "Tor connection\n" + app.Session.Status +
        "\n\nCircuits\n" + app.Session.Circuits +
        "\n\nPrivacy\nTraffic and DNS use Tor. Direct internet and UDP remain blocked. Temporary browsing data is cleared when all Tor windows close. Video is enabled; camera, microphone and WebRTC remain blocked.\n\nAd blocking\nUses Slate's filter engine and bundled EasyList/hosts, without direct-network list updates. Embedded video-stream ads may remain.\n\nLimitations\nSlate has a distinct fingerprint. Media workers, fonts and browser APIs can expose additional fingerprinting information. These protections do not equal Tor Browser anonymity or prevent traffic correlation.\n\nUse the menu to return to your page.");

    public async Task NavigateAsync(string input)
    {
        if (!app.Session.Gateway.Ready)
        {
            ShowMessage("Tor is not connected. Your page has not been sent to the normal internet. Wait for Tor connected, then try again.");
            return;
        }
        var value = input.Trim();
        if (!value.Contains("://") && Uri.TryCreate("http://" + value, UriKind.Absolute, out var onion) &&
            onion.Host.EndsWith(".onion", StringComparison.OrdinalIgnoreCase)) value = "http://" + value;
        else value = Services.NavigationService.Resolve(value, Models.SearchEngine.DuckDuckGo);
        if (!TorPage.AllowedUrl(value))
        {
            ShowMessage("Only public HTTP, HTTPS and valid v3 onion addresses can open in Tor Mode. Local addresses, files and external apps are blocked.");
            return;
        }
        // This is stored before the handle check so host.Ready, or an initialisation already in
        // progress, can pick it up.
        pendingUrl = value;
        address.Text = value;

        // The URL stays pending in both cases. A call made during initialisation only replaces
        // pendingUrl, and the first call then navigates to the newest one.
        if (host.Handle == 0 || initializing) return;
        if (page is null)
        {
            initializing = true;
            var created = new TorPage(app.Session, host, app.Blocker, app.FilterSettings);
            try
            {
                initializingPage = created;
                initialization = created.InitializeAsync();
                await initialization;
                // If the window closed while awaiting, the finished page is disposed and never
                // attached.
                if (closed) { created.Dispose(); return; }
                page = created;
                page.AddressChanged += value =>
                {
                    address.Text = value;
                    UpdateShield();
                };
                page.NewWindow += value => app.NewWindow(value);
                page.LoadingChanged += loading => status.Text =
                    loading ? "Loading through Tor…" : app.Session.Status;
                page.Error += ShowMessage;
                // Resizes right after creation so the new page matches the host's current bounds.
                ResizeHost();
            }
            catch
            {
                // A page that fails to initialise is disposed, and the exception is rethrown so
                // Run can show it. The finally block clears the flags so a later navigation can
                // retry.
                created.Dispose();
                throw;
            }
            finally
            {
                initializing = false;
                initializingPage = null;
            }
        }
        message.IsVisible = false;
        host.IsVisible = true;
        ResizeHost();
        // Uses pendingUrl rather than this call's value, because a newer input may have arrived
        // during initialisation.
        page.Navigate(pendingUrl);
        pendingUrl = null;
    }

    public async Task ClearIdentityAsync()
    {
        // The page still being built is disposed first, then its task is awaited with errors
        // ignored, so no page survives the reset.
        initializingPage?.Dispose();
        if (initialization is not null) try { await initialization; } catch { }
        // The per-site allow list is cleared along with the pages, so no site keeps ads allowed
        // after the identity reset.
        app.FilterSettings.AllowedAdSites.Clear();
        page?.Dispose();
        page = null;
        address.Text = "";
        pendingUrl = null;
        // The notice is shown only while the window is open.
        if (!closed) ShowMessage("Previous Tor pages and identity cleared. Wait for Tor connected before opening a new page.");
    }
}
