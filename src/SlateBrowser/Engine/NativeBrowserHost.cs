/*
 * Hosts a native child window for a WebView2 controller. It records the window handle when
 * Avalonia creates the window, clears it when the window is destroyed, raises Ready afterwards on
 * the UI thread, and raises Resized whenever the control's size changes.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace SlateBrowser.Engine;

/// <summary>A native child window that a WebView2 controller draws into.</summary>
public sealed class NativeBrowserHost : NativeControlHost
{
    /// <summary>
    /// Win32 GetKeyState: the high bit of the returned short is set while the given virtual key is
    /// down.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetKeyState(int key);

    public IntPtr Handle { get; private set; }
    /// <summary>The host's client area in device pixels, relative to its own window.</summary>
    public System.Drawing.Rectangle ClientBounds => new(0, 0,
        (int)Math.Ceiling(Bounds.Width * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1)),
        (int)Math.Ceiling(Bounds.Height * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1)));
    public event Action? Ready;
    public event Action? Resized;

    public NativeBrowserHost() => SizeChanged += (_, _) => Resized?.Invoke();

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var handle = base.CreateNativeControlCore(parent);
        Handle = handle.Handle;
        // Ready is posted rather than invoked, so handlers run later on the UI thread, after this
        // method has handed the handle to Avalonia.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Ready?.Invoke());
        return handle;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // Handle is zeroed before the base destroys the window, so readers see IntPtr.Zero rather
        // than a handle that is going away.
        Handle = IntPtr.Zero;
        base.DestroyNativeControlCore(control);
    }
}
