using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// A row that shows a one-line preview until the reader opens it.
    /// Shared by the skill and the great-skill rows so neither copies this.
    /// </summary>
    public abstract class ExpandableRow: INotifyPropertyChanged
    {
        private bool _isExpanded;

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // Setting the same value again raises nothing, which also keeps subclasses'
                // OnExpandedChanged from firing without need.
                if (_isExpanded == value) return;
                _isExpanded = value;
                Changed(nameof(IsExpanded));
                // Runs after IsExpanded is raised so subclasses can notify the properties derived
                // from it.
                OnExpandedChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Subclasses override this to raise the Show* properties that depend on IsExpanded; the
        /// base does nothing.
        /// </summary>
        protected virtual void OnExpandedChanged() { }

        protected void Changed([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
