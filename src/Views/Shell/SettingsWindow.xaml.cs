using System.Windows;
using System.Windows.Controls;
using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The settings window: the title bar, the navigation rail and one page per
/// <see cref="SettingsNavigation.Pages"/>. Each page is a plain container the page's own controls
/// are put in.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>The rail's English names, shown when the Strings hold no <c>shell_Nav_{id}</c>.</summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        [SettingsNavigation.Home] = "Home",
        [SettingsNavigation.Game] = "Game",
        [SettingsNavigation.Look] = "Look",
        [SettingsNavigation.Hotkeys] = "Shortcuts",
        [SettingsNavigation.Characters] = "Characters",
        [SettingsNavigation.Help] = "Help",
    };

    /// <summary>Set by whoever shows the farm card; the farm block on a page asks for it through this.</summary>
    public Action? OnShowFarmCard { get; set; }

    public SettingsWindow()
    {
        InitializeComponent();
        foreach (var id in SettingsNavigation.Pages)
            Rail.Items.Add(new TabItem { Tag = id, Content = new Grid() });
        AddCodesCard();
        Page(SettingsNavigation.Characters).Children.Add(new CharactersPage());
        NameTabs();
        NavRail.UseGameAccent(Rail, Config.Get<string>("Game"));
        UiLanguage.Changed += OnLanguageChanged;
        Closed += (_, _) => UiLanguage.Changed -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => NameTabs();

    private void NameTabs()
    {
        foreach (TabItem tab in Rail.Items)
            tab.Header = TryFindResource("shell_Nav_" + tab.Tag) as string ?? Names[(string)tab.Tag];
    }

    /// <summary>The container of a page, by page id (<see cref="SettingsNavigation.Pages"/>).</summary>
    public Grid Page(string id) =>
        (Grid)Rail.Items.OfType<TabItem>().First(t => (string)t.Tag == id).Content;

    /// <summary>Selects a page by id or legacy tab name; an unknown one leaves the page as it is.</summary>
    public void ShowPage(string id) => Select(SettingsNavigation.Resolve(id));

    /// <summary>Selects a page by the legacy numeric tab index.</summary>
    public void ShowPage(int legacyIndex) => Select(SettingsNavigation.ResolveLegacyIndex(legacyIndex));

    private void Select((string Page, string? Section) target)
    {
        if (target.Page is null) return;
        Rail.SelectedItem = Rail.Items.OfType<TabItem>().First(t => (string)t.Tag == target.Page);
        // The page's own controls (later issues) bring target.Section into view.
    }
}
