/*
 * Window whose bindings all target the given scheduler view model.
 */
using System.Windows;
using MELLATRA.UI.ViewModels;

namespace MELLATRA.UI.Views;

public partial class SchedulerWindow : Window
{
    public SchedulerWindow(SchedulerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
