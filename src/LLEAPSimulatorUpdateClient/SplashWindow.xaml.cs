/*
 * Splash window that sets a new SplashViewModel as its DataContext and closes itself when that
 * view model raises CloseRequest.
 */
using Lleap.Ui.Base.Bases.Windows;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace LLEAPSimulatorUpdateClient;

/// <summary>
/// Interaction logic for SplashWindow.xaml
/// </summary>
public partial class SplashWindow : LleapBaseWindow
{
    public SplashWindow(LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
    {
        InitializeComponent();

        var vm = new SplashViewModel();
        vm.CloseRequest += Vm_CloseRequest;
        this.DataContext = vm;
    }

    /// <summary>
    /// Returns null if DataContext has been replaced with something other than a SplashViewModel.
    /// </summary>
    public SplashViewModel ViewModel => DataContext as SplashViewModel;

    private void Vm_CloseRequest() => this.Close();
}
