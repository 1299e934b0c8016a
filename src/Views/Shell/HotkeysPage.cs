using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Models;
using GI_Subtitles.Services.Hints;
using static GI_Subtitles.Views.Shell.PageParts;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The shortcuts page: each binding with its keys. Clicking the keys records new ones (shortcuts do nothing
/// meanwhile); the bindings are then saved and registered with Windows again. The hints switch sits here
/// too, where the in-game echo sends the player.
/// </summary>
public sealed class HotkeysPage : ScrollViewer
{
    private const uint MAPVK_VK_TO_CHAR = 2;

    [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint mapType);

    private readonly List<HotkeyData> _bindings = Config.Get<List<HotkeyData>>(HotkeyManager.ConfigKey, null!) ?? HotkeyManager.Defaults();
    private Button? _recording;
    private HotkeyData? _target;

    public HotkeysPage()
    {
        var rows = new StackPanel();
        foreach (var binding in _bindings)
        {
            var keys = new Button { Content = Keys(binding), MinWidth = 160, Margin = new Thickness(0, 4, 0, 4) };
            keys.SetResourceReference(StyleProperty, "SecondaryButton");
            keys.Click += (_, _) => Record(keys, binding);
            keys.PreviewKeyDown += OnKey;
            keys.LostKeyboardFocus += (_, _) => { if (_recording == keys) StopRecording(); };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = Text("Hint_Key_" + binding.Id);
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(keys, 1);
            row.Children.Add(label);
            row.Children.Add(keys);
            rows.Children.Add(row);
        }

        var page = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(Section("keys_Title", null, Text("keys_Lead", muted: true), rows));
        page.Children.Add(Section("keys_Hints_Title", null,
            Toggle("keys_Hints", HintSettings.Enabled, on => HintSettings.Enabled = on)));
        Dress(this, page);
        Unloaded += (_, _) => StopRecording();
    }

    /// <summary>The keys as the player presses them, e.g. Ctrl+Alt+T.</summary>
    internal static string Keys(HotkeyData b) =>
        (b.IsCtrl ? "Ctrl+" : "") + (b.IsAlt ? "Alt+" : "") + (b.IsShift ? "Shift+" : "") + b.SelectedKey;

    private void Record(Button keys, HotkeyData binding)
    {
        StopRecording();
        HotkeyManager.IsRecording = true;
        _recording = keys;
        _target = binding;
        keys.Content = Text("keys_Press");
        keys.Focus();
    }

    private void StopRecording()
    {
        HotkeyManager.IsRecording = false;
        if (_recording is { } keys && _target is { } binding)
            keys.Content = Keys(binding);
        _recording = null;
        _target = null;
    }

    /// <summary>
    /// Escape gives up. A key that types a character, pressed with at least one modifier, becomes the binding
    /// (the manager registers it by that character); anything else waits for the next press.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (!ReferenceEquals(sender, _recording) || _target is not { } binding) return;
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            StopRecording();
            return;
        }
        var modifiers = Keyboard.Modifiers;
        // The low word is the unshifted character; a dead key sets the high bit.
        var typed = (char)(MapVirtualKey((uint)KeyInterop.VirtualKeyFromKey(key), MAPVK_VK_TO_CHAR) & 0xFFFF);
        if (typed == '\0' || char.IsControl(typed) || char.IsWhiteSpace(typed)
            || (modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift)) == 0) return;

        binding.IsCtrl = modifiers.HasFlag(ModifierKeys.Control);
        binding.IsAlt = modifiers.HasFlag(ModifierKeys.Alt);
        binding.IsShift = modifiers.HasFlag(ModifierKeys.Shift);
        binding.SelectedKey = char.ToUpperInvariant(typed);
        Config.Set(HotkeyManager.ConfigKey, _bindings);
        StopRecording();
        (Application.Current as App)?.Hotkeys?.Register();
    }
}
