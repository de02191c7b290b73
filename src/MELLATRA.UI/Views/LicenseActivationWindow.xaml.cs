/*
 * Shows the activation view model and closes itself with DialogResult true, either 1.5 seconds
 * after IsActivated turns true or when Continue is clicked. Any other close asks for confirmation
 * first, and answering No cancels the close.
 */
using System.Windows;
using MELLATRA.UI.ViewModels;

namespace MELLATRA.UI.Views;

public partial class LicenseActivationWindow : Window
{
    private readonly LicenseActivationViewModel _vm;

    public LicenseActivationWindow(LicenseActivationViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        vm.PropertyChanged += OnVmPropertyChanged;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // A close after activation, or after a successful result was set, goes through without the
        // prompt.
        if (_vm.IsActivated || DialogResult == true)
            return;

        var result = MessageBox.Show(
            "MELLATRA requires a license or a free trial to run.\n\nClosing this window will exit the application.\n\nExit MELLATRA?",
            "MELLATRA — Activation Required",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

        if (result == MessageBoxResult.No)
            e.Cancel = true;
    }

    private async void OnVmPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LicenseActivationViewModel.IsActivated) || !_vm.IsActivated)
            return;

        await Task.Delay(1500); // Brief moment for user to read the success message
        // Skips closing if the window was closed or hidden during the delay.
        if (IsLoaded && IsVisible)
        {
            DialogResult = true;
            Close();
        }
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
