/*
 * Bridges DataGrid events to MainViewModel. A right-click first selects the row under the cursor,
 * Delete sends the selected downloads to DeleteItems, and selection changes are mirrored into the
 * view model. Closing only hides the window when the minimize-to-tray setting is on.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MELLATRA.UI.ViewModels;

namespace MELLATRA.UI.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
    }

    // ── DataGrid context-menu support ─────────────────────────────────────
    private void DataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var hit = VisualTreeHelper.HitTest(DownloadGrid, e.GetPosition(DownloadGrid));
        if (hit?.VisualHit is null) return;

        DependencyObject? dep = hit.VisualHit;
        // Walks up from the clicked visual to its row. Clicks on headers or empty space find no
        // row and leave the selection unchanged.
        while (dep is not null && dep is not DataGridRow)
            dep = VisualTreeHelper.GetParent(dep);

        if (dep is DataGridRow row)
            row.IsSelected = true;
    }

    // ── Delete key removes the selected items ─────────────────────────────
    private void DataGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        // Marking the key handled before looking at the selection stops the grid from handling
        // Delete itself.
        e.Handled = true;

        var list = DownloadGrid.SelectedItems.OfType<DownloadItemViewModel>().ToList();
        if (list.Count > 0)
            _vm.DeleteItems(list);
    }

    // ── Keep _vm.SelectedItem/SelectedItems in sync with the grid ─────────
    private void DataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _vm.SelectedItem = DownloadGrid.SelectedItem as DownloadItemViewModel;
        // The view model receives a new list on every selection change, not the grid's live
        // collection.
        _vm.SelectedItems = DownloadGrid.SelectedItems.OfType<DownloadItemViewModel>().ToList();
    }

    // ── Close to tray when the setting is enabled ─────────────────────────
    protected override void OnClosing(CancelEventArgs e)
    {
        if (((App)Application.Current).Settings.MinimizeToTray)
        {
            // Cancelling keeps the window and the application alive, so the window is only hidden.
            e.Cancel = true;
            Hide();
        }
        else
        {
            base.OnClosing(e);
        }
    }
}
