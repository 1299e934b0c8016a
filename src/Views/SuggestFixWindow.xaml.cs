using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using GI_Subtitles.Services;
using GI_Subtitles.Services.Community;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Views;

/// <summary>
/// "Fix this line": the player writes their own version of the shown line.
///
/// Opens seeded with the shown text, so nobody types from scratch. Saving keeps the fix on this
/// PC and, where the line can be suggested, queues it for review; typing the shared translation
/// back removes the player's own fix instead.
/// </summary>
public partial class SuggestFixWindow : Window
{
    /// <summary>The fix box's length ceiling.</summary>
    public const int MaxFixLength = 4000;

    /// <summary>The note box's length ceiling.</summary>
    public const int MaxNoteLength = 300;

    /// <summary>
    /// What saving does to a fix the player already had (SuggestFixWindow.Decide). "Same as before"
    /// and "the shared translation, and nothing of yours" are the two cases where filing the line
    /// would be wrong, and they take opposite actions: the first leaves the file alone, the second
    /// removes it.
    /// </summary>
    internal enum FixDecision
    {
        /// <summary>The box still holds the text this window was opened with.</summary>
        Unchanged,

        /// <summary>The box now holds the shared translation's own text: the player's fix goes.</summary>
        Revert,

        /// <summary>The box holds new text of its own: kept, and suggested.</summary>
        Save,
    }

    private readonly ShownLine _line;
    private readonly TranslationLayers _layers;
    private readonly SuggestionSubmitter? _submitter;
    private readonly IntPtr _returnFocusTo;

    /// <summary>What the line resolved to when the window opened. The comparison base, so a line
    /// wearing someone's own fix and one wearing the shared text are different pre-fills.</summary>
    private readonly string _shown;

    /// <summary>The shared pack's verdict, which is what reverting falls back to.</summary>
    private readonly string _shared;

    private bool _saving;
    private bool _keepFocus;

    public SuggestFixWindow(ShownLine line, TranslationLayers layers, SuggestionSubmitter? submitter, IntPtr returnFocusTo)
    {
        InitializeComponent();

        _line = line;
        _layers = layers ?? throw new ArgumentNullException(nameof(layers));
        _submitter = submitter;
        _returnFocusTo = returnFocusTo;
        // PackPl takes precedence, then Pl, then an empty string, so the resolve calls never
        // receive null.
        var file = string.IsNullOrEmpty(line.PackPl) ? (line.Pl ?? "") : line.PackPl;
        // _shown may hold the player's own fix. _shared never includes it, and the two coincide
        // when the player has no fix.
        _shown = layers.Resolve(line.EnKey, file) ?? "";
        _shared = layers.ResolveShared(line.EnKey, file) ?? "";

        if (!string.IsNullOrWhiteSpace(line.Speaker))
        {
            SpeakerText.Text = line.Speaker.Trim();
            SpeakerText.Visibility = Visibility.Visible;
        }

        EnglishText.Text = line.EnKey ?? "";
        CurrentText.Text = _shown;
        SendHint.SetResourceReference(TextBlock.TextProperty, HintKey(layers.WireGame, layers.Lang, line.EnKey));

        FixBox.MaxLength = MaxFixLength;
        NoteBox.MaxLength = MaxNoteLength;
        FixBox.Text = _shown;
        // The box starts equal to _shown, so Save starts disabled.
        UpdateSaveEnabled();

        // Keep this window out of screen captures, so the overlay's own grabs do not pick up
        // the text box.
        SourceInitialized += (_, _) =>
        {
            try
            {
                MainWindow.TryExcludeFromCapture(new WindowInteropHelper(this).Handle);
            }
            catch (Exception ex)
            {
                Log.Warn("Fix window capture exclusion: " + ex.Message);
            }
        };

        // The fix box takes focus with the caret at the end of the text.
        Loaded += (_, _) =>
        {
            // Focus is set on Loaded because the box is not yet in a live visual tree inside the
            // constructor.
            FixBox.Focus();
            FixBox.CaretIndex = FixBox.Text.Length;
        };

        // Back to the window it was opened over.
        Closed += (_, _) => ReturnFocus();
    }

    internal ShownLine Line => _line;

    /// <summary>
    /// The resource key of the hint under the fix box: another language, kept on this PC only,
    /// or sent for review.
    /// </summary>
    internal static string HintKey(string wireGame, string lang, string en)
    {
        if (!SuggestionRules.TakesLanguage(lang)) return "fix_Hint_OtherLanguage";
        return SuggestionRules.CanSuggest(wireGame, lang, en) ? "fix_Hint" : "fix_Hint_LocalOnly";
    }

    /// <summary>
    /// Line breaks normalised to \n, and the text trimmed at both ends.
    /// </summary>
    internal static string Clean(string? text) =>
        (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    /// <summary>
    /// What saving this should do: nothing when the text is empty or what the line already
    /// showed, revert when it is the shared translation, save otherwise.
    /// </summary>
    internal static FixDecision Decide(string? en, string? typed, string? shown, string? shared)
    {
        var proposed = SuggestionRules.Clean(en, typed);
        // Empty or whitespace-only input is never saved and never reverts.
        if (proposed.Length == 0) return FixDecision.Unchanged;

        // Shown is tested before shared. When the line has no own fix the two are equal, so typing
        // the shared text back counts as Unchanged, not Revert.
        if (SuggestionRules.SameProposal(proposed, SuggestionRules.Clean(en, shown))) return FixDecision.Unchanged;
        if (SuggestionRules.SameProposal(proposed, SuggestionRules.Clean(en, shared))) return FixDecision.Revert;

        return FixDecision.Save;
    }

    /// <summary>
    /// The message for a fix that breaks the line's rules, or null when it keeps them.
    /// </summary>
    internal static string? Problem(string? en, string? typed)
    {
        switch (SuggestionRules.Check(en, typed, out var template))
        {
            case SuggestionProblem.TooLong:
                return L("fix_Error_TooLong", "That's too long for this line. Make it shorter.");

            case SuggestionProblem.LineBreaks:
                return FormatOr(L("fix_Error_Breaks", "Keep as many line breaks as the English ({0})."), template);

            case SuggestionProblem.Markup:
                return FormatOr(L("fix_Error_Markup", "Keep these exactly as in the English: {0}"), template);

            case SuggestionProblem.ExtraMarkup:
                return FormatOr(L("fix_Error_Extra", "Remove {0}, the English line doesn't have it."), template);

            default:
                return null;
        }
    }

    /// <summary>
    /// Writes and queues what a decision asks for, and returns whether a suggestion was queued.
    /// The fix is saved first, then queued where the line can be suggested.
    /// </summary>
    internal static bool Apply(FixDecision decision, ShownLine line, TranslationLayers layers, SuggestionSubmitter? submitter, string? typed, string? note, string? shared, DateTimeOffset now)
    {
        // Unchanged writes nothing and queues nothing.
        if (decision == FixDecision.Unchanged) return false;

        // The player's own fix is removed rather than having the shared text written over it,
        // so the other layers resolve the line again; any queued suggestion is withdrawn.
        if (decision == FixDecision.Revert)
        {
            layers.RemoveUserFix(line.EnKey);
            submitter?.Withdraw(layers.WireGame, layers.Lang, line.EnKey);
            return false;
        }

        var proposed = SuggestionRules.Clean(line.EnKey, typed);
        var userNote = Clean(note);
        var speaker = (line.Speaker ?? "").Trim();

        // Saved locally before anything is queued. If Submit throws, the local fix has already
        // been written.
        layers.SaveUserFix(new UserFix(line.EnKey, proposed, shared, speaker, userNote, now));

        // Without a submitter, or for a line that cannot be suggested, the fix stays on this PC
        // only, and the method returns false.
        if (submitter is null || !SuggestionRules.CanSuggest(layers.WireGame, layers.Lang, line.EnKey))
            return false;

        submitter.Submit(new PendingSuggestion
        {
            Game = layers.WireGame,
            Lang = layers.Lang,
            EnText = line.EnKey ?? "",
            CurrentText = shared ?? "",
            SuggestedText = proposed,
            Speaker = speaker,
            ContextPrev = line.PrevEn ?? "",
            Note = userNote,
            CreatedAt = now,
        });
        return true;
    }

    private void FixBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateSaveEnabled();

    private void UpdateSaveEnabled()
    {
        var decision = Decide(_line.EnKey, FixBox.Text, _shown, _shared);
        // Rules are checked only for a Save. A Revert restores the shared text, which is accepted
        // as it stands.
        var problem = decision == FixDecision.Save ? Problem(_line.EnKey, FixBox.Text) : null;

        // All three conditions must hold. While saving, SetSaving calls this method again, so Save
        // stays disabled.
        BtnSave.IsEnabled = !_saving
                            && decision != FixDecision.Unchanged
                            && problem is null;
        ShowError(problem);
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A localised template may reference {1}/{2}; string.Format would throw on those, so fall
    /// back to a plain substitution of {0} (the callers' arg lists are all fixed at one).
    /// </summary>
    internal static string FormatOr(string template, string arg)
    {
        try
        {
            // For "Remove {0} {1}", string.Format throws, and the fallback substitutes only {0}
            // and leaves "{1}" in place.
            return string.Format(template ?? "", arg);
        }
        catch (FormatException)
        {
            return (template ?? "").Replace("{0}", arg);
        }
    }

    /// <summary>
    /// Not saving, the fix box still holds the shown text and the note is empty.
    /// </summary>
    internal bool IsUntouched =>
        !_saving
        && FixBox.Text == _shown
        && string.IsNullOrWhiteSpace(NoteBox.Text);

    /// <summary>Closes for a newer line, without handing focus back.</summary>
    internal void CloseForNewerLine()
    {
        // Set before Close, so the Closed handler skips ReturnFocus.
        _keepFocus = true;
        Close();
    }

    // -- interaction ------------------------------------------------------------------------

    /// <summary>
    /// Ctrl+Return saves. Return alone stays with the text box.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Gated on BtnSave.IsEnabled, so the shortcut obeys the same rules as the button.
        if (e.Key == Key.Return
            && (Keyboard.Modifiers & ModifierKeys.Control) != 0
            && BtnSave.IsEnabled)
        {
            e.Handled = true;
            Save_Click(BtnSave, new RoutedEventArgs());
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second save while one is running, for example a double Ctrl+Return.
        if (_saving) return;

        // Decided again at click time because the shortcut path reaches here without the button.
        var decision = Decide(_line.EnKey, FixBox.Text, _shown, _shared);
        if (decision == FixDecision.Unchanged) return;
        if (decision == FixDecision.Save && Problem(_line.EnKey, FixBox.Text) is not null) return;

        // Copied on the UI thread, because the task below must not touch the controls.
        var typed = FixBox.Text;
        var note = NoteBox.Text;

        SetSaving(true);
        bool sent;
        try
        {
            // No UI members in the task: the box values are read before it starts.
            sent = await Task.Run(() => Apply(decision, _line, _layers, _submitter, typed, note, _shared, DateTimeOffset.UtcNow));
        }
        catch (Exception ex)
        {
            Log.Warn("Fix this line: the fix was not saved: " + ex.Message);
            // Unlocks the boxes and Cancel so the player can retry or leave.
            SetSaving(false);
            ShowError(L("fix_Error_Save", "Couldn't save your version. Try again."));
            return;
        }

        Log.Info(decision == FixDecision.Revert
            ? "Fix this line: own fix removed, the shared translation applies again."
            : sent
                ? "Fix this line: fix saved and queued for review."
                : $"Fix this line: fix saved on this PC only ({_layers.WireGame}/{_layers.Lang} is not reviewed, or the line is not taken).");
        // Cleared directly rather than through SetSaving, because OnClosing cancels every close
        // while _saving is true.
        _saving = false;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void SetSaving(bool saving)
    {
        _saving = saving;
        FixBox.IsReadOnly = saving;
        NoteBox.IsReadOnly = saving;
        BtnCancel.IsEnabled = !saving;
        BtnSave.Content = saving ? L("fix_Saving", "Saving…") : L("fix_Save", "Save");
        UpdateSaveEnabled();
    }

    // The window stays up until a save settles.
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancel and the window's close button are both held off until Apply returns.
        if (_saving) e.Cancel = true;
        base.OnClosing(e);
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    /// <summary>
    /// Gated on a liveness check: a window that was on screen a moment ago can cease to exist,
    /// and its handle may then belong to some other window.
    /// </summary>
    private void ReturnFocus()
    {
        // IntPtr.Zero means there is no window to return to.
        if (_returnFocusTo == IntPtr.Zero || _keepFocus) return;

        try
        {
            // Checked immediately before use, because the handle may have closed since the window
            // opened.
            if (IsWindow(_returnFocusTo))
                SetForegroundWindow(_returnFocusTo);
        }
        catch (Exception ex)
        {
            if (IsDebugEnabled)
                Log.Debug("Fix window: focus not returned: " + ex.Message);
        }
    }

    /// <summary>The application's resource string, or the English fallback.</summary>
    private static string L(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;
}
