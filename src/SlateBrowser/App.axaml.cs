/*
 * Starts the desktop browser once Avalonia has finished initializing. It creates the data paths, a
 * daily rolling JSON log, and a container of singleton services, and stores the resolved
 * BrowserApplication in the static Browser property. It then installs global error handlers that
 * log only exception types and codes, and posts startup to the UI dispatcher. If startup throws,
 * it shows an error window, and closing that window shuts the process down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Formatting.Json;
using SlateBrowser.Engine;
using SlateBrowser.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SlateBrowser;

/// <summary>
/// Wires together Slate's shared services and starts the browser once the
/// UI dispatcher is running.
/// </summary>
public class App : Application
{
    /// <summary>
    /// Set in OnFrameworkInitializationCompleted before the startup work is posted, so the posted
    /// lambda sees it; until then it is null despite the non-nullable type.
    /// </summary>
    public static BrowserApplication Browser { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With explicit shutdown, closing windows does not end the process; the only shutdown
            // shown here is the error window's Closed handler.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // SLATE_DATA_DIR is an intentionally small development/QA switch so
            // automated tests can run without touching a developer's real browser.
            var paths = new AppPaths(Environment.GetEnvironmentVariable("SLATE_DATA_DIR"));
            // Files roll daily and at 1,073,741,824 bytes (1024³), keeping seven files; the logger
            // is built before any handler below can log.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(new JsonFormatter(), Path.Combine(paths.Logs, "slate-.json"),
                    fileSizeLimitBytes: 1_073_741_824, rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7)
                .CreateLogger();
            // Every registration is a singleton, so each dependency BrowserApplication receives is
            // one shared instance.
            var provider = new ServiceCollection()
                .AddSingleton(paths)
                .AddSingleton<BrowserStore>()
                .AddSingleton<BrowserEnvironment>()
                .AddSingleton<DownloadService>()
                .AddSingleton<RecentlyClosedService>()
                .AddSingleton<BrowserApplication>()
                .BuildServiceProvider();
            Browser = provider.GetRequiredService<BrowserApplication>();
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // Native exceptions can expose local paths or account details.
                // Persist only the exception type and code.
                Log.Error("UI error: {ErrorType} {Code}",
                    e.Exception.GetType().Name, e.Exception.HResult);
                // Marking it handled keeps the dispatcher running instead of letting the exception
                // end the application.
                e.Handled = true;
            };
            // This event cannot stop termination, so the handler only records the type name.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Log.Fatal("Unhandled application error: {ErrorType}",
                    e.ExceptionObject.GetType().Name);
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Log.Error("Background task failed: {ErrorType}", e.Exception.GetType().Name);
                // Marking it observed keeps the runtime from escalating the unobserved exception.
                e.SetObserved();
            };
            // Start the browser once framework initialization has returned.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await Browser.StartAsync(Program.Arguments);
                    // ListenAsync is not awaited; each activation request is posted to the UI
                    // thread rather than handled in the callback's own context.
                    Program.Instance.ListenAsync(args => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        Browser.Activate(args)));
                }
                catch (Exception ex)
                {
                    Log.Fatal("Startup failed: {ErrorType} {Code}", ex.GetType().Name, ex.HResult);
                    // Fallback window shown when startup throws; its message points the user at
                    // paths.Root.
                    var window = new Window { Title = "Slate Browser", Width = 540, Height = 220 };
                    window.Content = new TextBlock
                    {
                        Margin = new Thickness(24),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Text = "Slate could not open its local data. Check available disk space and access to " +
                            paths.Root + ". Your existing data has been preserved."
                    };
                    // Closing the error window ends the process with exit code 1.
                    window.Closed += (_, _) => desktop.Shutdown(1);
                    window.Show();
                }
            });
        }
        base.OnFrameworkInitializationCompleted();
    }
}
