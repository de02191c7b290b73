/*
 * Modal window bound to an EditJobViewModel; Save and Cancel only set DialogResult, which in WPF
 * also closes the dialog and makes ShowDialog return true or false.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using MELLATRA.Scheduler.Models;
using MELLATRA.UI.ViewModels;

namespace MELLATRA.UI.Views;

/// <summary>
/// Interaction logic for EditJobDialog.xaml
/// </summary>
public partial class EditJobDialog : Window
{
    public EditJobDialog(EditJobViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
