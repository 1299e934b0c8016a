using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Models;
using GI_Subtitles.Services.Hints;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles;

/// <summary>
/// The global shortcuts: each stored <see cref="HotkeyData"/> is registered with Windows under its
/// catalog id (<see cref="HintCatalog"/>), and a press runs that id's action on the UI thread.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    /// <summary>The settings key holding the bindings, a list of <see cref="HotkeyData"/>.</summary>
    public const string ConfigKey = "Hotkeys";

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern short VkKeyScan(char ch);

    private readonly HwndSource _source;
    private readonly List<int> _registered = new();

    /// <summary>True while the shortcuts page records a new key: presses then run nothing.</summary>
    public static bool IsRecording { get; set; }

    /// <summary>What each shortcut id does; an id with no action is registered and does nothing.</summary>
    public Dictionary<int, Action> Actions { get; } = new();

    /// <summary>After a shortcut's action ran, with its id: the hints echo what it did.</summary>
    public static event Action<int>? Ran;

    /// <summary>Presses arrive as messages to <paramref name="owner"/>'s window.</summary>
    public HotkeyManager(Window owner)
    {
        _source = HwndSource.FromHwnd(new WindowInteropHelper(owner).EnsureHandle());
        _source.AddHook(WndProc);
    }

    /// <summary>The bindings a fresh install starts with, until the user records their own.</summary>
    internal static List<HotkeyData> Defaults() =>
    [
        new() { Id = HintCatalog.KeyToggleTranslation, IsAlt = true, IsShift = true, SelectedKey = 'T' },
        new() { Id = HintCatalog.KeyHideSubtitles, IsAlt = true, IsShift = true, SelectedKey = 'H' },
        new() { Id = HintCatalog.KeyShowDialogueFrame, IsAlt = true, IsShift = true, SelectedKey = 'D' },
        new() { Id = HintCatalog.KeyQuickTranslate, IsAlt = true, IsShift = true, SelectedKey = 'Q' },
        new() { Id = HintCatalog.KeyFixLine, IsAlt = true, IsShift = true, SelectedKey = 'F' },
    ];

    /// <summary>Registers the stored bindings afresh; one Windows refuses (another program holds it) is logged and skipped.</summary>
    public void Register()
    {
        Unregister();
        foreach (var b in Config.Get<List<HotkeyData>>(ConfigKey, null!) ?? Defaults())
        {
            uint modifiers = MOD_NOREPEAT | (b.IsCtrl ? MOD_CONTROL : 0) | (b.IsShift ? MOD_SHIFT : 0) | (b.IsAlt ? MOD_ALT : 0);
            // The low byte of VkKeyScan is the virtual key that types the character.
            if (RegisterHotKey(_source.Handle, b.Id, modifiers, (uint)(VkKeyScan(b.SelectedKey) & 0xFF)))
                _registered.Add(b.Id);
            else
                Log.Warn($"Hotkey {b.Id} ({b.SelectedKey}) not registered: error {Marshal.GetLastWin32Error()}.");
        }
    }

    private void Unregister()
    {
        foreach (var id in _registered)
            UnregisterHotKey(_source.Handle, id);
        _registered.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && !IsRecording && Actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            action();
            Ran?.Invoke(wParam.ToInt32());
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>Gives the keys back to Windows; the hook goes with the window.</summary>
    public void Dispose() => Unregister();
}
