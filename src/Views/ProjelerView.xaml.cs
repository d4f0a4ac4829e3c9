/*
 * Lists, creates, opens and deletes projects stored through DatabaseHelperProjeler. The bound
 * ObservableCollection is rebuilt from the database on each Loaded and after each save or delete,
 * so the list follows the stored rows. Opening a project stores its id in AppSettings and then
 * either shows a TerminalView or goes back, depending on the mode given to the constructor.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using PowerPulseWin.Database;
using PowerPulseWin.Helpers;
using PowerPulseWin.Models;

namespace PowerPulseWin.Views
{
    public partial class ProjelerView : UserControl
    {
        private readonly DatabaseHelperProjeler _db = new();
        private readonly ObservableCollection<Proje> _projects = new();
        /// <summary>
        /// Decides where Open leads: the default "3dgraphics" opens a TerminalView, and any other
        /// value goes back.
        /// </summary>
        private readonly string _returnMode;

        public ProjelerView(string returnMode = "3dgraphics")
        {
            _returnMode = returnMode;
            InitializeComponent();
            lstProjects.ItemsSource = _projects;
            Loaded += (_, _) => RefreshList();
        }

        private void RefreshList()
        {
            _projects.Clear();
            foreach (var p in _db.GetProjeList())
                _projects.Add(p);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = etName.Text.Trim();
            // An empty name is ignored without a message.
            if (string.IsNullOrEmpty(name)) return;

            // Both fields must parse and lie within 1 to 250; for example, 250 steps with 0 rows
            // is rejected.
            if (!int.TryParse(etSteps.Text.Trim(), out int steps) ||
                !int.TryParse(etRows.Text.Trim(), out int rows) ||
                steps < 1 || steps > 250 || rows < 1 || rows > 250)
            {
                MessageBox.Show(LocaleHelper.S("msg_steps_rows_limit"));
                return;
            }

            _db.AddProje(name, steps, rows, 0, 0);
            // Only the name is cleared, so the step and row values stay for the next project.
            etName.Clear();
            RefreshList();
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the project id as a string; a button without one does
            // nothing.
            if (sender is Button btn && btn.Tag is string idStr)
            {
                AppSettings.Set("varsayilanProje", idStr);
                UserControl view;
                if (_returnMode == "3dgraphics")
                    view = new TerminalView();
                else
                {
                    // Any other mode returns to the view that opened the list, which reads the
                    // chosen project when it loads again.
                    MainWindow.Instance?.GoBack();
                    return;
                }

                // Passes false to NavigateTo, unlike the calls in ModeSelectorView.
                MainWindow.Instance?.NavigateTo(view, false);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string idStr)
            {
                // The project with id "1" cannot be deleted.
                if (idStr == "1")
                {
                    MessageBox.Show(LocaleHelper.S("msg_sample_cannot_delete"));
                    return;
                }

                // The project is deleted only after the user answers Yes.
                var result = MessageBox.Show(LocaleHelper.S("msg_all_deleted_confirm"), LocaleHelper.S("msg_all_deleted_title"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    _db.DeleteProje(idStr);
                    RefreshList();
                }
            }
        }
    }
}
