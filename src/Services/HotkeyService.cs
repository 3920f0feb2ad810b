/*
 * Registers system-wide hotkeys on a host window's handle and sends each WM_HOTKEY message to the
 * action stored for its id. Register has to come first: it creates the handle, hooks WndProc and
 * calls ApplyFromSettings, which returns at once while there is no handle. Handlers are looked up
 * only when a message arrives, so SetHandler can be called before or after registration. A hotkey
 * with no handler is left unhandled.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace StickyMemo.Services;

/// <summary>
/// Global hotkeys, registered with Windows on the hidden host window: the five from AppSettings and
/// Ctrl+Shift+1..9 for the favourite slots (ids 9011..9019).
/// </summary>
public class HotkeyService : IDisposable
{
    /// <summary>
    /// The members after NewNote take the next values, 9002 to 9005.
    /// </summary>
    public enum HotkeyId { NewNote = 9001, NoteList, ToggleAll, Search, ClipboardNote }

    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// MOD_NOREPEAT stops a held-down combination from firing again and again.
    /// </summary>
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private readonly Dictionary<HotkeyId, Action> _handlers = new();
    /// <summary>
    /// Holds only the ids that Windows accepted, so UnregisterAll frees just those.
    /// </summary>
    private readonly List<int> _registered = new();
    private HwndSource? _source;
    private nint _hwnd;

    public void Register(Window host)
    {
        _hwnd = new WindowInteropHelper(host).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source.AddHook(WndProc);
        ApplyFromSettings();
    }

    public void SetHandler(HotkeyId id, Action handler) => _handlers[id] = handler;

    /// <summary>Registers the hotkeys anew from the strings SettingsWindow stores, such as "Ctrl+Shift+N".</summary>
    public void ApplyFromSettings()
    {
        // Before Register runs there is no handle to register against.
        if (_hwnd == 0) return;
        // Unregistering first lets changed settings take over the same ids without a clash.
        UnregisterAll();
        var s = SettingsService.Instance.Load();
        RegisterString(HotkeyId.NewNote, s.HotkeyNewNote);
        RegisterString(HotkeyId.NoteList, s.HotkeyNoteList);
        RegisterString(HotkeyId.ToggleAll, s.HotkeyToggleAll);
        RegisterString(HotkeyId.Search, s.HotkeySearch);
        RegisterString(HotkeyId.ClipboardNote, s.HotkeyClipboardNote);
        // Ids 9011 to 9019 are not enum members; the cast still works, and SetHandler has to use
        // the same cast to reach them.
        for (int i = 0; i < 9; i++)
            RegisterString((HotkeyId)(9011 + i), "Ctrl+Shift+" + (i + 1));
    }

    private void RegisterString(HotkeyId id, string text)
    {
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // A bare key with no modifier, such as "N", is skipped.
        if (parts.Length < 2) return;
        uint mods = MOD_NOREPEAT;
        foreach (var m in parts[..^1])
            mods |= m switch { "Ctrl" => MOD_CONTROL, "Shift" => MOD_SHIFT, "Alt" => MOD_ALT, "Win" => MOD_WIN, _ => 0u };
        var name = parts[^1];
        Key key;
        // Key.D0 to D9 and NumPad0 to NumPad9 are consecutive, so "7" gives Key.D7 and "Num3"
        // gives Key.NumPad3.
        if (name.Length == 1 && char.IsDigit(name[0])) key = Key.D0 + (name[0] - '0');
        else if (name.Length == 4 && name.StartsWith("Num") && char.IsDigit(name[3])) key = Key.NumPad0 + (name[3] - '0');
        else key = name switch
        {
            "Enter" => Key.Return,
            "PgUp" => Key.PageUp,
            "PgDn" => Key.PageDown,
            "Ins" => Key.Insert,
            "Del" => Key.Delete,
            _ => Enum.TryParse<Key>(name, out var k) ? k : Key.None,
        };
        // A key name that cannot be parsed registers nothing.
        if (key == Key.None) return;
        // A combination that another program holds fails here; the others still register.
        if (RegisterHotKey(_hwnd, (int)id, mods, (uint)KeyInterop.VirtualKeyFromKey(key)))
            _registered.Add((int)id);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // wParam carries the id that was registered.
        if (msg == WM_HOTKEY && _handlers.TryGetValue((HotkeyId)(int)wParam, out var handler))
        {
            handler();
            handled = true;
        }
        return 0;
    }

    private void UnregisterAll()
    {
        foreach (var id in _registered) UnregisterHotKey(_hwnd, id);
        _registered.Clear();
    }

    /// <summary>
    /// Calling Dispose twice does nothing more, since the list is cleared and the source is set to
    /// null.
    /// </summary>
    public void Dispose()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
        _source = null;
    }
}
