using Microsoft.Web.WebView2.Core;

namespace SlateBrowser.Tor;

/// What a Tor page needs from the session that owns it.
public interface ITorContext
{
    Task<CoreWebView2Environment> EnvironmentAsync();
    void ProtectBrowser(uint id);
    TorGateway Gateway { get; }
    void FailClosed(string reason);
}
