/*
 * Edits the shared AppSettings instance through data binding. OK commits the changes and closes
 * with true; Cancel closes with false without calling CommitChanges.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valvavel.Device.JamMan
{
    public partial class PreferencesDialog : ChildWindow
    {
        public PreferencesDialog()
        {
            InitializeComponent();
            DataContext = AppSettings.Instance;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            AppSettings.Instance.CommitChanges();
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
