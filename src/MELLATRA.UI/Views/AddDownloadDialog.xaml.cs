/*
 * Modal window bound to an AddDownloadViewModel: OK gives a true dialog result so the caller can
 * read the bound values, and Browse writes the chosen folder into the view model's SavePath.
 */
using System.Windows;
using MELLATRA.UI.ViewModels;

namespace MELLATRA.UI.Views;

public partial class AddDownloadDialog : Window
{
    private readonly AddDownloadViewModel _vm;

    public AddDownloadDialog(AddDownloadViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void BrowseSavePath_Click(object sender, RoutedEventArgs e)
    {
        // The folder picker opens at the current save path; cancelling leaves it unchanged.
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            SelectedPath = _vm.SavePath,
            Description = "Select save folder"
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            _vm.SavePath = dlg.SelectedPath;
    }
}
