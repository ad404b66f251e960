/*
 * Hosts one private-mode WebView2 page for Tor browsing and refuses navigations, requests, popups,
 * downloads, permissions, external schemes and certificate errors unless the Tor gateway is ready
 * and the target passes AllowedUrl and the ad-block filters. InitializeAsync must finish before
 * Navigate or Resize has any effect, because it creates the controller and wires every handler.
 * The url field is shared by request blocking, frame tracking and cosmetic-filter injection.
 */
using System.Drawing;

namespace SlateBrowser.Tor;

using Microsoft.Web.WebView2.Core;
using SlateBrowser.Engine;
using SlateBrowser.Models;
using SlateBrowser.Services;
using System.IO;
using System.Text.Json;

public sealed class TorPage:IDisposable
{
ITorContext session;
NativeBrowserHost host;
bool disposed;
RequestBlocker? requestBlocker;
readonly AdBlockService filters;
readonly BrowserSettings settings;
/// <summary>
/// Maps each live child frame to the address it last started loading; entries go on Destroyed and
/// are cleared by Dispose.
/// </summary>
readonly Dictionary<CoreWebView2Frame, string>frames;
/// <summary>
/// Top-level page address, set by Navigate and by uncancelled top-level navigations; every filter
/// call uses it as page context.
/// </summary>
string url;

public TorPage(ITorContext session,NativeBrowserHost host,AdBlockService? blocker=null,BrowserSettings? filterSettings=null)
{
this.session=session;this.host=host;filters=blocker??new AdBlockService(null);settings=filterSettings??new BrowserSettings();frames=[];url="about:blank";
}
public CoreWebView2Controller?Controller{get;private set;}
public CoreWebView2?Core=>Controller?.CoreWebView2;
public event Action<string>? AddressChanged,NewWindow,Error;
public event Action<bool>? LoadingChanged;
public int ProtectedDocuments{get;private set;}
public int BlockedRequests{get;private set;}
public async Task InitializeAsync()
{
await filters.InitializeAsync();
var env=await session.EnvironmentAsync();
var options=env.CreateCoreWebView2ControllerOptions();
options.IsInPrivateModeEnabled=true;
options.ProfileName="SlateTor";
var controller=await env.CreateCoreWebView2ControllerAsync(host.Handle,options);
// Dispose may have run during the awaits; closing here keeps the new controller from outliving the
// page.
if(disposed)
{
controller.Close();
return;
}
Controller=controller;
try
{
session.ProtectBrowser(Core!.BrowserProcessId);
Controller.Bounds=host.ClientBounds;
// Stays hidden until Navigate shows it.
Controller.IsVisible=false;
await TorFingerprint.ApplyAsync(Core,host.ClientBounds);
// Blocks everything while the gateway is not ready; a subdocument request whose address equals url
// is filtered as the main document.
requestBlocker=new RequestBlocker(Core,(request,type)=>!session.Gateway.Ready||filters.ShouldBlock(request,url,settings,false,request==url&&type=="subdocument"?"document":type),()=>BlockedRequests++);
await requestBlocker.InitializeAsync();
// The shared check runs first, and only an uncancelled navigation updates url, resets the blocked
// count and reports loading.
Core.NavigationStarting+=(_,args)=>
{
NavigationStarting(_,args);
if(!args.Cancel)
{
url=args.Uri;
BlockedRequests=0;
LoadingChanged?.Invoke(true);
}
};
Core.NavigationCompleted+=((_,_)=>LoadingChanged?.Invoke(false));
Core.FrameNavigationStarting+=NavigationStarting;
Core.DOMContentLoaded+=async(_,_)=>await RefreshFiltersAsync();
Core.FrameCreated+=(_,args)=>
{
var frame=args.Frame;
// A new frame inherits the page address until its own NavigationStarting records the frame's
// address.
frames[frame]=url;
frame.Destroyed+=(_,_)=>frames.Remove(frame);
frame.NavigationStarting+=((_,navigation)=>frames[frame]=navigation.Uri);
frame.DOMContentLoaded+=async(_,_)=>
{
try
{
// Selectors follow the frame's address, falling back to url once the frame is gone, while
// allowlisting follows the page url; script failures are ignored.
await frame.ExecuteScriptAsync(AdBlockScript.Create(filters.CosmeticSelectors(frames.GetValueOrDefault(frame,url),url,settings,false),!filters.IsAllowedSite(url,settings)));
}
catch{}
};
};
// Routes every request of every context and source kind through WebResourceRequested.
Core.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All,CoreWebView2WebResourceRequestSourceKinds.All);
Core.WebResourceRequested+=((_,e)=>
{
// A Document request counts as "document" only when it equals url, so an iframe loading another
// address becomes "subdocument".
string type=e.ResourceContext switch
{
CoreWebView2WebResourceContext.Script=>"script",
CoreWebView2WebResourceContext.Image=>"image",
CoreWebView2WebResourceContext.Stylesheet=>"stylesheet",
CoreWebView2WebResourceContext.Font=>"font",
CoreWebView2WebResourceContext.Media=>"media",
CoreWebView2WebResourceContext.XmlHttpRequest or CoreWebView2WebResourceContext.Fetch=>"xmlhttprequest",
CoreWebView2WebResourceContext.Document=>e.Request.Uri==url?"document":"subdocument",
CoreWebView2WebResourceContext.Ping=>"ping",
CoreWebView2WebResourceContext.Websocket=>"websocket",
_=>"other"
};
// Document-sourced requests skip the filters but are still refused while the gateway is not ready;
// refusals get an empty 403 and are counted.
if(!session.Gateway.Ready||(e.RequestedSourceKind!=CoreWebView2WebResourceRequestSourceKinds.Document&&filters.ShouldBlock(e.Request.Uri,url,settings,false,type)))
{
e.Response=env.CreateWebResourceResponse(null,403,"Blocked","Content-Length: 0");
BlockedRequests++;
}
});
Core.SourceChanged+=((_,_)=>AddressChanged?.Invoke(Core.Source));
Core.NewWindowRequested+=((_,e)=>
{
// WebView2 never opens its own window; allowed user-initiated popups go to NewWindow subscribers.
e.Handled=true;
if(e.IsUserInitiated&&AllowedUrl(e.Uri)&&!filters.ShouldBlock(e.Uri,url,settings,false,"popup"))
NewWindow?.Invoke(e.Uri);
});
Core.PermissionRequested+=((_,e)=>{e.State=CoreWebView2PermissionState.Deny;e.SavesInProfile=false;});
Core.LaunchingExternalUriScheme+=((_,e)=>e.Cancel=true);
Core.DownloadStarting+=((_,e)=>{e.Cancel=true;e.Handled=true;Error?.Invoke("Downloads are disabled in Tor Mode to prevent external-file and application leaks.");});
Core.ServerCertificateErrorDetected+=((_,e)=>e.Action=CoreWebView2ServerCertificateErrorAction.Cancel);
Core.BasicAuthenticationRequested+=((_,e)=>
{
// Credentials go only to a challenge from the local gateway port that mentions SlateTor; any other
// prompt is cancelled.
if(Uri.TryCreate(e.Uri,UriKind.Absolute,out var uri)&&uri.Host is "127.0.0.1"&&uri.Port==session.Gateway.Port&&e.Challenge.Contains("SlateTor"))
{
e.Response.UserName="slate";
e.Response.Password=session.Gateway.ProxyPassword;
return;
}
e.Cancel=true;
});
Core.ProcessFailed+=((_,_)=>{session.FailClosed("Tor page process stopped - start a new identity");Error?.Invoke("The Tor page process stopped. Network access has been blocked. Start a new identity to continue.");});
Core.ContextMenuRequested+=((_,e)=>
{
// Walking backwards keeps RemoveAt from shifting items not yet checked.
for(int i=e.MenuItems.Count-1;i>=0;i--)
{
string name=e.MenuItems[i].Name;
if(name is not ("back" or "forward" or "reload" or "copy" or "selectAll"))e.MenuItems.RemoveAt(i);
}
});
}
catch
{
// Tears down a half-built page before rethrowing.
Dispose();
throw;
}
}
public static bool AllowedUrl(string url)
{
if(!Uri.TryCreate(url,UriKind.Absolute,out var uri))return false;
if(uri.Scheme=="about")return url is "about:blank" or "about:srcdoc";
if(uri.Scheme=="blob"&&Uri.TryCreate(url[5..],UriKind.Absolute,out var origin)&&origin.Scheme is "http" or "https")return AllowedUrl(origin.GetLeftPart(UriPartial.Authority));
// Non-web schemes and addresses carrying user info are refused.
if(uri.Scheme is not "http" and not "https"||uri.UserInfo.Length>0)return false;
return TorGateway.IsAllowedHost(uri.IdnHost);
}
/// <summary>
/// Shared by top-level and frame navigations.
/// </summary>
void NavigationStarting(object? _,CoreWebView2NavigationStartingEventArgs args){if(!session.Gateway.Ready||!AllowedUrl(args.Uri)){args.Cancel=true;Error?.Invoke("This address is unavailable in Tor Mode, or Tor is not connected.");}}
/// <summary>
/// Sizes are clamped to at least 1 pixel; the DevTools override makes screen size equal the
/// viewport at scale 1, and its task is not awaited.
/// </summary>
public void Resize(Rectangle bounds)
{if(Controller==null)return;int width=Math.Max(1,bounds.Width),height=Math.Max(1,bounds.Height);Controller.Bounds=new Rectangle(0,0,width,height);if(Core!=null){Core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride",System.Text.Json.JsonSerializer.Serialize(new{width,height,deviceScaleFactor=1,mobile=false,screenWidth=width,screenHeight=height,positionX=0,positionY=0,dontSetVisibleSize=false}));}}
public void Navigate(string url)
{
if(!session.Gateway.Ready||!AllowedUrl(url))throw new InvalidOperationException("Tor must be connected. Only public web and valid v3 onion addresses are allowed.");
// Set before navigating so request filtering sees this address as the document.
this.url=url;
Core!.Navigate(url);
Controller!.IsVisible=true;
}
public async Task RefreshFiltersAsync()
{
if(Core==null)return;
try{await Core.ExecuteScriptAsync(AdBlockScript.Create(filters.CosmeticSelectors(url,url,settings,false),!filters.IsAllowedSite(url,settings)));}catch{}
// Iterates a snapshot because frames can change during the awaits.
foreach(var frame in frames.ToArray())
try{await frame.Key.ExecuteScriptAsync(AdBlockScript.Create(filters.CosmeticSelectors(frame.Value,url,settings,false),!filters.IsAllowedSite(url,settings)));}catch{}
}
/// <summary>
/// The disposed flag lets a pending InitializeAsync close its controller.
/// </summary>
public void Dispose(){disposed=true;frames.Clear();requestBlocker?.Dispose();Controller?.Close();Controller=null;}
}
