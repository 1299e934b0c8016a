/*
 * Builds the help page and keeps two of its parts current: the queue of suggestions waiting to be
 * sent, and the update check. AddHelp subscribes to queue changes once and builds the page.
 * ShowHelp rebuilds the whole page, e.g. on a language change, reusing the `_helpCommunity` and
 * `_helpUpdate` panels held in fields. ShowUpdateCheck is also called from the dashboard's update
 * event, so a check started on either page shows here.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Data;
using GI_Subtitles.Services.Diagnostics;
using GI_Subtitles.Services.Update;
using static GI_Subtitles.Views.Shell.PageParts;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The help page: how the program works, the fixes the player sent that still wait to go out, the log
/// and the lines a support report asks for, updates, and the setup again.
/// </summary>
public partial class SettingsWindow
{
    /// <summary>
    /// These panels outlive each rebuild of the page and are placed into every new column.
    /// </summary>
    private readonly StackPanel _helpCommunity = new(), _helpUpdate = new();

    private void AddHelp()
    {
        SuggestionSubmitter.Shared.QueueChanged += OnQueueChanged;
        // The submitter is shared, so the handler is removed when the window closes.
        Closed += (_, _) => SuggestionSubmitter.Shared.QueueChanged -= OnQueueChanged;
        ShowHelp();
    }

    /// <summary>Builds the page; again when the UI language changes.</summary>
    private void ShowHelp()
    {
        // A WPF element can have only one parent. The field panels are cleared out of the old
        // column first, so adding them to the new column doesn't throw.
        var page = Page(SettingsNavigation.Help);
        // The parts kept in fields leave the old page before the new one takes them.
        if (page.Children.OfType<ScrollViewer>().FirstOrDefault()?.Content is Panel old) old.Children.Clear();
        page.Children.Clear();
        var help = Column();
        help.Children.Add(Heading(Res("Help_HowItWorks")));
        var stages = Row();
        // The three stages each take a frame and a caption; the keys run from Help_Stage1 to
        // Help_Stage3.
        for (var stage = 1; stage <= 3; stage++)
        {
            var step = new StackPanel { Width = HowItWorksFrame.FrameWidth, Margin = new Thickness(0, 0, 16, 8) };
            step.Children.Add(new HowItWorksFrame { Stage = stage });
            step.Children.Add(Para(Res($"Help_Stage{stage}"), muted: true));
            stages.Children.Add(step);
        }
        help.Children.Add(stages);

        help.Children.Add(Heading(Res("Help_Community")));
        help.Children.Add(_helpCommunity);
        ShowCommunity();

        // The log and the lines a support report is asked for, selectable so they can be copied.
        help.Children.Add(Heading(Res("Help_Log")));
        help.Children.Add(Row(Act(Res("Help_Log_Open"), OpenLogFolder)));
        // Names adapter 0 if capture can read it; otherwise "—" is shown.
        var adapter = DxgiScreenCapture.TryGetAdapterName(0, out var name) ? EngineLabels.ProductName(name) : null;
        var engine = ResF("Help_Engine_Format", EngineLabels.Chip(Overlay?.ReaderOnCpu != true, Res), adapter ?? "—");
        // A read-only, borderless TextBox rather than a text block, so the lines can be selected
        // and copied.
        var support = new TextBox
        {
            Text = CpuBaseline.DescribeCurrent() + Environment.NewLine + engine,
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent, Margin = new Thickness(0, 6, 0, 0),
        };
        // Bound as a resource reference, so the text colour follows a change of theme.
        support.SetResourceReference(ForegroundProperty, "TextBrush");
        help.Children.Add(support);

        help.Children.Add(Heading(Res("Help_Updates")));
        help.Children.Add(_helpUpdate);
        // Filled from the last stored result, which is null before any check.
        ShowUpdateCheck(UpdateService.Last);

        help.Children.Add(Heading(Res("Help_Setup")));
        // Owned by this window, so it stays above it.
        help.Children.Add(Row(Act(Res("Help_Setup_Rerun"), () => new OnboardingWindow(OnboardingMode.Rerun) { Owner = this }.Show())));
        page.Children.Add(Scroll(help));
    }

    /// <summary>Raised on a worker thread.</summary>
    private void OnQueueChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(ShowCommunity);

    private void ShowCommunity()
    {
        // Without waiting suggestions it shows one "none" line; otherwise a count and then each
        // suggestion as "English → suggested".
        var waiting = SuggestionSubmitter.Shared.Queue.Items;
        _helpCommunity.Children.Clear();
        _helpCommunity.Children.Add(Para(waiting.Count == 0 ? Res("Help_Community_None") : ResF("Help_Community_Waiting", waiting.Count)));
        foreach (var s in waiting)
            _helpCommunity.Children.Add(Para($"{s.EnText} → {s.SuggestedText}", muted: true));
    }

    private static void OpenLogFolder()
    {
        // CreateDirectory also returns a folder that already exists, so the folder is there before
        // Explorer opens it.
        var logs = Directory.CreateDirectory(Path.Combine(GameDataPaths.Root, "logs")).FullName;
        OpenInBrowser(logs);
    }

    /// <summary>
    /// A null result shows only the check button.
    /// </summary>
    private void ShowUpdateCheck(UpdateCheckResult? result)
    {
        _helpUpdate.Children.Clear();
        if (result is not null)
            _helpUpdate.Children.Add(Para(ResF("Help_Update_" + result.Status, result.Info?.Version, result.LocalVersion)));
        var buttons = Row(Act(Res("Help_Update_Check"), async () =>
        {
            // The panel is disabled while the check runs, so the button cannot start a second
            // check. It is then redrawn with the new result.
            _helpUpdate.IsEnabled = false;
            var checkedNow = await UpdateService.CheckAsync();
            _helpUpdate.IsEnabled = true;
            ShowUpdateCheck(checkedNow);
        }));
        // The install button appears only when the result says a release is available.
        if (result is { Status: UpdateStatus.Available })
            buttons.Children.Add(Act(Res("Dash_Update_Install"), () => _ = UpdateService.ApplyAsync(result)));
        _helpUpdate.Children.Add(buttons);
    }
}
