using System.Globalization;
using System.Windows;
using GI_Subtitles.Common;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Hints;
using GI_Subtitles.Services.Startup;
using GI_Subtitles.Services.Update;
using GI_Subtitles.Themes;
using GI_Subtitles.Views.Shell;
using Velopack;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles;

/// <summary>
/// The start: Velopack's hook, then the log and settings, then the theme, the language, the games,
/// the overlay, the shortcuts and the tray icon. The program lives in the tray, so closing a window
/// never ends it; Quit does.
/// </summary>
public partial class App : Application
{
    private HotkeyManager? _hotkeys;
    private TrayIcon? _tray;

    /// <summary>The shortcuts, re-registered by the shortcuts page after a change.</summary>
    internal HotkeyManager? Hotkeys => _hotkeys;

    /// <summary>The game this run started with: translation keeps it until a restart (<see cref="GameSwitchHold"/>).</summary>
    public static string LoadedGame { get; private set; } = "Genshin";

    /// <summary>Our own entry point, so that Velopack's hook runs before anything else in the process.</summary>
    [STAThread]
    public static void Main()
    {
        // An install, update or uninstall hook may end the process here.
        var velopack = VelopackApp.Build().OnBeforeUninstallFastCallback(_ => WindowsStartup.RemoveForUninstall());
        if (VelopackStartup.LocatorFor(E2EMode.IsActive) is { } locator)
            velopack.SetLocator(locator);
        velopack.Run();

        Log.Info($"Kaption {typeof(App).Assembly.GetName().Version} starting; settings in {Config.FilePath}.");
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeService.Initialize();
        // The Windows display language is read before Apply changes the thread cultures.
        UiLanguage.Apply(Config.Get<string>("UILang") ?? UiLanguage.FromWindows(CultureInfo.CurrentUICulture.Name));
        Log.Info($"Games: {GameRegistry.Current.Listed.Count} listed.");
        LoadedGame = Config.Get("Game", "Genshin");
        WindowsStartup.ApplySetting(Config.Get(WindowsStartup.SettingKey, false));

        var overlay = new MainWindow();
        MainWindow = overlay;
        overlay.Show();

        _hotkeys = new HotkeyManager(overlay);
        _hotkeys.Actions[HintCatalog.KeyToggleTranslation] = overlay.ToggleTranslation;
        _hotkeys.Actions[HintCatalog.KeyHideSubtitles] = overlay.ToggleSubtitles;
        _hotkeys.Actions[HintCatalog.KeyShowDialogueFrame] = overlay.ToggleDialogueFrame;
        _hotkeys.Actions[HintCatalog.KeyQuickTranslate] = overlay.QuickTranslate;
        _hotkeys.Actions[HintCatalog.KeyFixLine] = overlay.FixLastLine;
        _hotkeys.Register();

        _tray = new TrayIcon(() => OpenSettings(SettingsNavigation.Home), overlay.ToggleTranslation, Shutdown);
        Codes.Start();
        overlay.SyncCommunity();

        StartNotices(!StartupArguments.IsTrayStart(e.Args));
        // The Windows start entry passes --tray: start quietly, with only the tray icon.
        if (!StartupArguments.IsTrayStart(e.Args))
            OpenSettings(SettingsNavigation.Home);
        // A first start walks the onboarding, over the settings.
        if (OnboardingFlow.IsFirstRunNeeded())
            new OnboardingWindow(OnboardingMode.FirstRun).Show();
        _ = UpdateService.CheckAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _hotkeys?.Dispose();
        _tray?.Dispose();
        Codes.Dispose();
        StopNotices();
        base.OnExit(e);
    }

    /// <summary>Shows the settings window on a page (an id or a legacy tab name), opening it if needed.</summary>
    public void OpenSettings(string page)
    {
        var window = Windows.OfType<SettingsWindow>().FirstOrDefault() ?? new SettingsWindow();
        window.ShowPage(page);
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
