/*
 * Code-behind for a child window whose DataContext is a SyncViewModel. OK and Cancel set
 * DialogResult, and other handlers edit patch correlation rows in place. Closing the dialog always
 * re-enables the application's root visual.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Valvavel.Device.JamMan
{
    public partial class SyncDialog : ChildWindow
    {
        public SyncDialog()
        {
            InitializeComponent();
        }

        public SyncViewModel ViewModel
        {
            get { return (SyncViewModel)DataContext; }
            set { DataContext = value; }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Each row is headed by its device patch location number. The cast requires every row
            // item to be a PatchCorrelationViewModel.
            e.Row.Header = ((PatchCorrelationViewModel)e.Row.DataContext).DevicePatchLocationNumber;
        }

        private void RandomNameButton_Click(object sender, RoutedEventArgs e)
        {
            var correlationViewModel = (PatchCorrelationViewModel)((Button)sender).DataContext;
            correlationViewModel.ImportPatchName = PatchContainerViewModel.GetRandomPatchName();
        }

        private void CreateNewForAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the box overwrites every row's chosen action with CreateNew.
            foreach (var patchCorrelationViewModel in ViewModel.PatchCorrelations)

                patchCorrelationViewModel.Action = SyncAction.CreateNew;
        }

        private void CreateNewForAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking resets all rows to None and discards any per-row choices.
            foreach (var patchCorrelationViewModel in ViewModel.PatchCorrelations)
                patchCorrelationViewModel.Action = SyncAction.None;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Sets IsEnabled on the root visual back to true whenever the dialog closes, whichever
            // way it was closed.
            Application.Current.RootVisual.SetValue(Control.IsEnabledProperty, true);
        }
    }
}
