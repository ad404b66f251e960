using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace SlateBrowser.Engine;

/// <summary>Holds every request of a page in the DevTools Fetch domain and fails the ones the filter blocks.</summary>
public sealed class RequestBlocker(CoreWebView2 core, Func<string, string, bool> shouldBlock, Action onBlocked) : IDisposable
{
    CoreWebView2DevToolsProtocolEventReceiver? receiver;

    public async Task InitializeAsync()
    {
        receiver = core.GetDevToolsProtocolEventReceiver("Fetch.requestPaused");
        receiver.DevToolsProtocolEventReceived += Paused;
        await core.CallDevToolsProtocolMethodAsync("Fetch.enable", "{\"patterns\":[{\"urlPattern\":\"*\"}]}");
    }

    // CDP resource types in AdBlockService's words; every document is a subdocument here, the tab knows its main one.
    static string Type(string? resourceType) => resourceType switch
    {
        "Document" => "subdocument",
        "Stylesheet" => "stylesheet",
        "Image" => "image",
        "Media" => "media",
        "Font" => "font",
        "Script" => "script",
        "XHR" or "Fetch" => "xmlhttprequest",
        "Ping" => "ping",
        "WebSocket" => "websocket",
        _ => "other"
    };

    async void Paused(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.ParameterObjectAsJson);
            JsonElement paused = document.RootElement;
            string id = paused.GetProperty("requestId").GetString()!;
            string url = paused.GetProperty("request").GetProperty("url").GetString() ?? "";
            string type = Type(paused.TryGetProperty("resourceType", out JsonElement resource) ? resource.GetString() : null);
            if (shouldBlock(url, type))
            {
                onBlocked();
                await core.CallDevToolsProtocolMethodAsync("Fetch.failRequest",
                    JsonSerializer.Serialize(new { requestId = id, errorReason = "BlockedByClient" }));
            }
            else await core.CallDevToolsProtocolMethodAsync("Fetch.continueRequest", JsonSerializer.Serialize(new { requestId = id }));
        }
        catch (Exception ex)
        {
            // The page may have navigated away; the other requests are answered on their own.
            Log.Debug("Request filtering skipped: {ErrorType}", ex.GetType().Name);
        }
    }

    public void Dispose()
    {
        try
        {
            if (receiver is not null) receiver.DevToolsProtocolEventReceived -= Paused;
            _ = core.CallDevToolsProtocolMethodAsync("Fetch.disable", "{}");
        }
        catch (Exception ex)
        {
            // Image Studio closes its view before disposing the blocker.
            Log.Debug("Request filtering already stopped: {ErrorType}", ex.GetType().Name);
        }
    }
}
