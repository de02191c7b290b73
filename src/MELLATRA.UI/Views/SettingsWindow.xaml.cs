/*
 * Window bound to the settings view model. Its save button handler only closes the window and
 * saves nothing itself.
 */
using System.Windows;
using MELLATRA.UI.ViewModels;

namespace MELLATRA.UI.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void SaveAndClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
