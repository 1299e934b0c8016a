using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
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
        AddDashboard();
        AddCodesCard();
        AddAssistCard();
        AddNewsCard();
        AddToday();
        Page(SettingsNavigation.Characters).Children.Add(new CharactersPage());
        AddHelp();
        NameTabs();
        Page(SettingsNavigation.Game).Children.Add(new GamePage(this));
        Page(SettingsNavigation.Look).Children.Add(new LookPage());
        Page(SettingsNavigation.Hotkeys).Children.Add(new HotkeysPage());
        NavRail.UseGameAccent(Rail, Config.Get<string>("Game"));
        UiLanguage.Changed += OnLanguageChanged;
        Closed += (_, _) => UiLanguage.Changed -= OnLanguageChanged;
    }

    /// <summary>The rail, and the pages built in code, whose texts are read as they are built, are shown again.</summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        NameTabs();
        ShowDashboard();
        ShowHelp();
    }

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

    private void Select((string Page, string? Section) target)
    {
        if (target.Page is null) return;
        Rail.SelectedItem = Rail.Items.OfType<TabItem>().First(t => (string)t.Tag == target.Page);
        // A section is the page's part named for it; it is brought into view once the page is laid out.
        if (target.Section is not null && LogicalTreeHelper.FindLogicalNode(Page(target.Page), target.Section) is FrameworkElement section)
            Dispatcher.BeginInvoke(section.BringIntoView, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// What the region preview captures: the region with room around it (a quarter of its width each side,
    /// half its height above and below), kept on its monitor; empty when the region lies off the monitor.
    /// </summary>
    public static System.Drawing.Rectangle PreviewArea(System.Drawing.Rectangle region, System.Drawing.Rectangle monitor)
    {
        var area = region;
        area.Inflate(region.Width / 4, region.Height / 2);
        return System.Drawing.Rectangle.Intersect(area, monitor);
    }

    /// <summary>
    /// The captured area with the region outlined in the accent, and the rest dimmed so the region stands out;
    /// <paramref name="region"/> is in the capture's pixels.
    /// </summary>
    public static ImageSource ComposeRegionPreview(System.Windows.Media.Imaging.BitmapSource capture, Rect region, Brush accent)
    {
        var whole = new Rect(0, 0, capture.PixelWidth, capture.PixelHeight);
        var picture = new DrawingGroup();
        picture.Children.Add(new ImageDrawing(capture, whole));
        picture.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0)), null,
            new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(whole), new RectangleGeometry(region))));
        // The picture is shown scaled down, so the outline grows with it.
        picture.Children.Add(new GeometryDrawing(null, new Pen(accent, Math.Max(2, capture.PixelWidth / 300.0)), new RectangleGeometry(region)));
        return new DrawingImage(picture);
    }
}
