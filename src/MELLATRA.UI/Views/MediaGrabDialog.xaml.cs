/*
 * Dialog that binds the view model and focuses the URL box. Setting DialogResult closes it and
 * reports Download as true or Cancel as false.
 */
using MELLATRA.UI.ViewModels;
using System.Windows;

namespace MELLATRA.UI.Views;

public partial class MediaGrabDialog : Window
{
    public MediaGrabDialog(MediaGrabViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        UrlBox.Focus();
    }

    private void DownloadClick(object? sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelClick(object? sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
