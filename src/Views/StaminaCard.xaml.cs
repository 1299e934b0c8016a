using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GI_Subtitles.Services.Stamina;

namespace GI_Subtitles.Views;

/// <summary>
/// A stamina pool on a card: its name and number, a reading toggle, how fresh the reading is,
/// a link to a timer and a notify-when-full toggle.
/// </summary>
public partial class StaminaCard : UserControl
{
    /// <summary>
    /// True while Apply writes the toggles, so the Checked and Unchecked handlers do not report the
    /// host's own values back as player changes.
    /// </summary>
    private bool _applying;
    private string? _timerUrl;

    /// <summary>Raised with the timer's address when the timer button is clicked.</summary>
    public event Action<string>? OpenUrl;

    /// <summary>The reading toggle moved.</summary>
    public event Action<bool>? ReadChanged;

    /// <summary>Notify-when-full moved. Only offered once reading is on, so it is a genuine choice.</summary>
    public event Action<bool>? NoticeChanged;

    public StaminaCard()
    {
        InitializeComponent();
    }

    public StaminaCardView? Current { get; private set; }

    /// <summary>
    /// Shows a card or hides. Re-applying the view it already holds changes nothing, so the host
    /// can call this on every tick without the toggle flickering.
    /// </summary>
    public void Apply(StaminaCardView? view)
    {
        // Kept even when the card hides, so Current always reflects the last view passed in,
        // including null.
        Current = view;

        if (view is null || !view.Visible)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        _applying = true;
        try
        {
            TitleRun.Text = view.PoolName;
            // The number shares the title's TextBlock. The leading spaces are its only separation
            // from the pool name.
            NumberRun.Text = view.Number is null ? string.Empty : "   " + view.Number;
            LineText.Text = view.Line;

            ReadToggle.IsChecked = view.On;
            // The toggle is named for its act in both states, and while reading is off its
            // help text carries the card's line.
            AutomationProperties.SetName(ReadToggle, view.ToggleLabel ?? string.Empty);
            // Help text is set only in the Off state and cleared otherwise, so a stale line never
            // lingers on the toggle.
            AutomationProperties.SetHelpText(ReadToggle, view.State == StaminaCardState.Off
                ? view.Line ?? string.Empty
                : string.Empty);
            ReadToggle.ToolTip = view.ToggleLabel;

            var tracking = view.State == StaminaCardState.Tracking;
            FreshText.Text = view.Fresh ?? string.Empty;
            // Freshness and the timer show only while tracking. The text is still updated when
            // hidden, so it is current when the row reappears.
            FreshRow.Visibility = tracking ? Visibility.Visible : Visibility.Collapsed;

            // Kept for the click handler. A null or empty address hides the button and also makes
            // the click do nothing.
            _timerUrl = view.TimerUrl;
            TimerButton.Visibility = string.IsNullOrEmpty(view.TimerUrl) ? Visibility.Collapsed : Visibility.Visible;

            // The notice toggle is hidden while reading is off, but its checked state is still
            // applied from the view.
            NoticeToggle.Visibility = view.On ? Visibility.Visible : Visibility.Collapsed;
            NoticeToggle.IsChecked = view.NoticeOn;
            NoticeHint.Text = view.NoticeHint ?? string.Empty;

            Visibility = Visibility.Visible;
        }
        finally
        {
            // In a finally block, so a failed assignment cannot leave the card permanently
            // ignoring player input.
            _applying = false;
        }
    }

    private void ReadToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (!_applying) ReadChanged?.Invoke(ReadToggle.IsChecked == true);
    }

    private void NoticeToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (!_applying) NoticeChanged?.Invoke(NoticeToggle.IsChecked == true);
    }

    private void Timer_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_timerUrl)) OpenUrl?.Invoke(_timerUrl!);
    }
}
