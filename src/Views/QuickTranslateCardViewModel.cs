/*
 * Holds the quick-translate card's close mode, seconds and font size as bindable properties,
 * loaded once from the settings store. Each later change is written back to the store under its
 * own key. The radio booleans and the visibility flags are all derived from Mode.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GI_Subtitles.Core.Settings;
using GI_Subtitles.Services.QuickTranslate;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// Bindable settings for the 快速翻译 card.
    /// </summary>
    public sealed partial class QuickTranslateCardViewModel : ObservableObject
    {
        private readonly ISettingsStore _store;
        /// <summary>
        /// Stays false while the constructor assigns the loaded values, so the change handlers
        /// don't write those values straight back to the store.
        /// </summary>
        private readonly bool _loaded;

        public QuickTranslateCardViewModel(ISettingsStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            var s = QuickTranslateSettings.Load(store);
            Mode = s.CloseMode;
            Seconds = s.Seconds;
            FontSize = s.FontSize;
            // Set last, so only assignments made after loading are persisted.
            _loaded = true;
        }

        /// <summary>
        /// A Mode change also notifies the five derived flags, so the radio buttons and rows
        /// refresh together.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(
            nameof(IsAuto), nameof(IsTimed), nameof(IsManual),
            nameof(IsSecondsRowVisible), nameof(IsPreviewTimerVisible))]
        private QuickTranslateCloseMode mode;

        [ObservableProperty] private int seconds;
        [ObservableProperty] private int fontSize;

        // ---- the three radio options ------------------------------------
        public bool IsAuto
        {
            get => Mode == QuickTranslateCloseMode.Auto;
            // Setting false is ignored: unchecking a radio never changes Mode, and only checking
            // another one does.
            set { if (value) Mode = QuickTranslateCloseMode.Auto; }
        }
        public bool IsTimed
        {
            get => Mode == QuickTranslateCloseMode.Timed;
            set { if (value) Mode = QuickTranslateCloseMode.Timed; }
        }
        public bool IsManual
        {
            get => Mode == QuickTranslateCloseMode.Manual;
            set { if (value) Mode = QuickTranslateCloseMode.Manual; }
        }

        /// <summary>The seconds row exists only under the timer mode; the preview timer
        /// shows under every mode but the manual one.</summary>
        public bool IsSecondsRowVisible => Mode == QuickTranslateCloseMode.Timed;
        public bool IsPreviewTimerVisible => Mode != QuickTranslateCloseMode.Manual;

        // ---- persist on change ---------------------------------------------
        partial void OnModeChanged(QuickTranslateCloseMode value)
        {
            // Mode is stored as its enum name, while seconds and font size are stored as ints.
            if (_loaded) _store.Set("QuickTranslateCloseMode", value.ToString());
        }
        partial void OnSecondsChanged(int value)
        {
            if (_loaded) _store.Set("QuickTranslateSeconds", value);
        }
        partial void OnFontSizeChanged(int value)
        {
            if (_loaded) _store.Set("QuickTranslateFontSize", value);
        }
    }
}
