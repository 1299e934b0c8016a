using System;
using System.Collections.Generic;
using GI_Subtitles.Services.Today;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GI_Subtitles.Views
{
    // Подблок прогресса кампании в карточке «Сегодня на сервере»: рамка с
    // заголовком в TextBlock-Inlines, список разделов и строки заданий; справа
    // отдельная кнопка «Показать карту». Клик по названию задания открывает его
    // ссылку, если она есть.
    public partial class TodayBlock : UserControl
    {
        public TodayBlock()
        {
            InitializeComponent();
        }

        public event Action<string>? OpenUrl;
        public event Action? ShowCardRequested;
        /// Переключатель сервера: id выбранного сервера.
        public event Action<string>? ServerChanged;
        /// <summary>
        /// Set while SetServers assigns the source and selection, so that programmatic changes do
        /// not raise ServerChanged.
        /// </summary>
        private bool _filling;

        /// <summary>
        /// Переключатель сервера блока: показывается, только если серверов
        /// не меньше двух и сам блок виден.
        /// </summary>
        public void SetServers(IReadOnlyList<TodayServerChoice>? servers, string? selectedId)
        {
            _filling = true;
            try
            {
                // The row depends on the block's own visibility, so call this after Apply; a
                // collapsed block gets no list and no box.
                bool show = servers is { Count: > 1 } && Visibility == Visibility.Visible;
                ServerRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                ServerBox.ItemsSource = show ? servers : null;
                if (show)
                    ServerBox.SelectedItem = servers!.FirstOrDefault(s =>
                        string.Equals(s.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                        ?? servers![0];
            }
            finally
            {
                _filling = false;
            }
        }

        private void ServerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filling || ServerBox.SelectedItem is not TodayServerChoice picked) return;
            ServerChanged?.Invoke(picked.Id);
        }

        /// <summary>
        /// Показывает vm (разделы прогресса; title — заголовок фрейма) или прячет
        /// блок, если разделов нет.
        /// </summary>
        public void Apply(TodayCardViewModel vm, string title)
        {
            // A null vm or empty sections hides the whole block and clears the list; title and day
            // keep their old text.
            if (vm == null || vm.BlockSections.Count == 0)
            {
                Visibility = Visibility.Collapsed;
                SectionList.ItemsSource = null;
                return;
            }
            TitleRun.Text = title ?? "";
            // With a day title of "Day 3" the header reads "title  ·  Day 3".
            DayRun.Text = string.IsNullOrEmpty(vm.DayTitle) ? "" : "  ·  " + vm.DayTitle;
            SectionList.ItemsSource = vm.BlockSections;
            Visibility = Visibility.Visible;
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            // A line without a URL or with an empty one does nothing on click.
            if ((sender as FrameworkElement)?.DataContext is TodayCardViewModel.LineVm vm
                && vm.Url is { Length: > 0 } url)
                OpenUrl?.Invoke(url);
        }

        private void Show_Click(object sender, RoutedEventArgs e) => ShowCardRequested?.Invoke();
    }
}
