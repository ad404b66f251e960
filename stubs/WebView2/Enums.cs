// Stand-in for the Microsoft Edge WebView2 runtime off Windows (Microsoft.Web.WebView2.Core).
// It renders nothing: it loads documents over HTTP/file, raises the events the runtime would raise,
// and offers the same type names and member signatures that Slate Browser calls.
// This file: enums and small data/event-args types.
namespace Microsoft.Web.WebView2.Core;

[Flags] public enum CoreWebView2BrowsingDataKinds { FileSystems = 1, IndexedDb = 2, LocalStorage = 4, WebSql = 8, CacheStorage = 16, AllDomStorage = 32, Cookies = 64, AllSite = 128, DiskCache = 256, DownloadHistory = 512, GeneralAutofill = 1024, PasswordAutosave = 2048, BrowsingHistory = 4096, Settings = 8192, AllProfile = 16384, ServiceWorkers = 32768 }
public enum CoreWebView2ContextMenuItemKind { Command = 0, CheckBox = 1, Radio = 2, Separator = 3, Submenu = 4 }
public enum CoreWebView2ContextMenuTargetKind { Page = 0, Image = 1, SelectedText = 2, Audio = 3, Video = 4 }
public enum CoreWebView2DownloadInterruptReason { None = 0, FileFailed = 1, FileAccessDenied = 2, FileNoSpace = 3, FileNameTooLong = 4, FileTooLarge = 5, FileMalicious = 6, FileTransientError = 7, FileBlockedByPolicy = 8, FileSecurityCheckFailed = 9, FileTooShort = 10, FileHashMismatch = 11, NetworkFailed = 12, NetworkTimeout = 13, NetworkDisconnected = 14, NetworkServerDown = 15, NetworkInvalidRequest = 16, ServerFailed = 17, ServerNoRange = 18, ServerBadContent = 19, ServerUnauthorized = 20, ServerCertificateProblem = 21, ServerForbidden = 22, ServerUnexpectedResponse = 23, ServerContentLengthMismatch = 24, ServerCrossOriginRedirect = 25, UserCanceled = 26, UserShutdown = 27, UserPaused = 28, DownloadProcessCrashed = 29 }
public enum CoreWebView2DownloadState { InProgress = 0, Interrupted = 1, Completed = 2 }
public enum CoreWebView2FaviconImageFormat { Png = 0, Jpeg = 1 }
public enum CoreWebView2KeyEventKind { KeyDown = 0, KeyUp = 1, SystemKeyDown = 2, SystemKeyUp = 3 }
public enum CoreWebView2MoveFocusReason { Programmatic = 0, Next = 1, Previous = 2 }
public enum CoreWebView2PermissionKind { UnknownPermission = 0, Microphone = 1, Camera = 2, Geolocation = 3, Notifications = 4, OtherSensors = 5, ClipboardRead = 6, MultipleAutomaticDownloads = 7, FileReadWrite = 8, Autoplay = 9, LocalFonts = 10, MidiSystemExclusiveMessages = 11, WindowManagement = 12, PersistentStorage = 13 }
public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }
public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2, FrameRenderProcessExited = 3, UtilityProcessExited = 4, SandboxHelperProcessExited = 5, GpuProcessExited = 6, PpapiPluginProcessExited = 7, PpapiBrokerProcessExited = 8, UnknownProcessExited = 9 }
public enum CoreWebView2SaveAsUIResult { Success = 0, InvalidPath = 1, FileAlreadyExists = 2, KindNotSupported = 3, Cancelled = 4 }
public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow = 0, Cancel = 1, Default = 2 }
public enum CoreWebView2WebErrorStatus { Unknown = 0, CertificateCommonNameIsIncorrect = 1, CertificateExpired = 2, ClientCertificateContainsErrors = 3, CertificateRevoked = 4, CertificateIsInvalid = 5, ServerUnreachable = 6, Timeout = 7, ErrorHttpInvalidServerResponse = 8, ConnectionAborted = 9, ConnectionReset = 10, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14, RedirectFailed = 15, UnexpectedError = 16, ValidAuthenticationCredentialsRequired = 17, ValidProxyAuthenticationRequired = 18 }
public enum CoreWebView2WebResourceContext { All = 0, Document = 1, Stylesheet = 2, Image = 3, Media = 4, Font = 5, Script = 6, XmlHttpRequest = 7, Fetch = 8, TextTrack = 9, EventSource = 10, Websocket = 11, Manifest = 12, SignedExchange = 13, Ping = 14, CspViolationReport = 15, Other = 16 }
[Flags] public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }
