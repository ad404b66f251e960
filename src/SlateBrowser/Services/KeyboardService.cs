using Avalonia.Input;

namespace SlateBrowser.Services;

/// <summary>Maps keys to Windows virtual-key codes, the form the page's accelerator keys also arrive in.</summary>
public static class KeyboardService
{
    public static int VirtualKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 0x41 + (key - Key.A),
        >= Key.D0 and <= Key.D9 => 0x30 + (key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x60 + (key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x70 + (key - Key.F1),
        Key.Left => 0x25, Key.Up => 0x26, Key.Right => 0x27, Key.Down => 0x28,
        Key.Tab => 0x09, Key.Enter => 0x0D, Key.Escape => 0x1B, Key.Space => 0x20,
        Key.Add => 0x6B, Key.Subtract => 0x6D, Key.OemPlus => 0xBB, Key.OemMinus => 0xBD,
        _ => 0
    };

    /// <summary>The keys the browser handles itself instead of the page or a text box.</summary>
    public static bool IsBrowserShortcut(int key, bool ctrl, bool alt) =>
        alt && !ctrl ? key is 0x25 or 0x27
        : key is 0x74 or 0x7A or 0x7B
          || ctrl && !alt && key is 0x09 or 0x30 or 0x44 or 0x46 or 0x48 or 0x4A or 0x4C or 0x4E or 0x50 or 0x52 or 0x54 or 0x57 or 0x6B or 0x6D or 0xBB or 0xBD;
}
