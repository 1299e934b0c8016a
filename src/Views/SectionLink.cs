using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One destination in the guide's left rail, with whether it is the one
    /// currently shown.
    /// </summary>
    public sealed class SectionLink: INotifyPropertyChanged
    {
        private bool _isActive;

        public SectionLink(string key, string labelKey)
        {
            Key = key;
            LabelKey = labelKey;
        }

        /// <summary>
        /// Identifies the destination; LabelKey is a resource key for its caption, not the caption
        /// itself.
        /// </summary>
        public string Key { get; }
        public string LabelKey { get; }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // The equality check keeps a repeated assignment from raising PropertyChanged, so
                // bindings only refresh on a real change.
                if (_isActive == value) return;
                _isActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
