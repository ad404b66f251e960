/*
 * Runs Tor mode as a desktop app. Once the framework is ready, it opens a first window, starts a
 * named-pipe listener and starts the Tor session. If startup throws, the session fails closed and
 * the window shows a message. Every open window goes into one list, which drives shield refreshes
 * and identity clearing. Closing the last window cleans up and then shuts the app down with exit
 * code 0, or 1 if cleanup threw.
 */
using System.IO.Pipes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using SlateBrowser.Models;
using SlateBrowser.Services;

namespace SlateBrowser.Tor;

public sealed class TorApplication : Application
{
    public AdBlockService Blocker { get; } = new();
    public BrowserSettings FilterSettings { get; } = new();
    public TorSession Session { get; } = new();
    private readonly List<TorWindow> windows = [];
    private bool shuttingDown;
    private Task? starting;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime) { base.OnFrameworkInitializationCompleted(); return; }
        // With explicit shutdown the app exits only through WindowClosed, after cleanup, rather
        // than whenever the last window closes.
        lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Dispatcher.UIThread.Post(async () =>
        {
            var window = NewWindow();
            // Later starts ask this one for a window while Tor starts and even when it failed closed.
            if (!shuttingDown) _ = ListenAsync();
            try
            {
                // The task is kept in a field so WindowClosed can wait for a start that is still
                // running before it disposes the session.
                starting = Session.StartAsync();
                await starting;
            }
            catch (Exception ex) { Session.FailClosed("Tor unavailable - browsing blocked"); window.ShowMessage("Tor could not start safely. No pages have been opened.\n\n" + ex.Message); }
        });
        base.OnFrameworkInitializationCompleted();
    }

    public TorWindow NewWindow(string? url = null)
    {
        var w = new TorWindow(this);
        windows.Add(w);
        w.Show();
        // Navigation is posted rather than awaited, so the window is returned at once, and a
        // navigation failure shows in that window.
        if (url is not null) Dispatcher.UIThread.Post(async () => { try { await w.NavigateAsync(url); } catch (Exception ex) { w.ShowMessage(ex.Message); } });
        return w;
    }

    /// <summary>
    /// The loop runs over a copy of the list, so windows added or removed meanwhile do not change
    /// what is enumerated.
    /// </summary>
    public void RefreshShields() { foreach (var w in windows.ToArray()) w.RefreshShield(); }

    public async Task NewIdentityAsync() => await Session.NewIdentityAsync(() => Task.WhenAll(windows.ToArray().Select(w => w.ClearIdentityAsync())));

    public async void WindowClosed(TorWindow window)
    {
        windows.Remove(window);
        // Cleanup runs only on the last close and only once, and the set flag also ends the
        // listener loop at its next check.
        if (windows.Count != 0 || shuttingDown) return;
        shuttingDown = true;
        var exit = 0;
        try
        {
            Session.Cancel();
            // Start errors are swallowed here because the startup handler already dealt with them.
            if (starting is not null) try { await starting; } catch { }
            await window.ClearIdentityAsync();
            await Session.DisposeAsync();
        }
        catch { exit = 1; }
        finally { if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime l) l.Shutdown(exit); }
    }

    private async Task ListenAsync()
    {
        while (!shuttingDown)
        {
            try
            {
                await using var server = new NamedPipeServerStream(TorLauncher.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                // A connected client has two seconds to send its byte before the read is cancelled
                // and the loop listens again.
                var buffer = new byte[1]; using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Only a single byte of value 1 opens a window, and any other input is dropped.
                if (await server.ReadAsync(buffer, cts.Token) == 1 && buffer[0] == 1) Dispatcher.UIThread.Post(() => NewWindow());
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        }
    }
}
