/*
 * Confirmation dialog for installing Windows updates. It builds its view model from a known
 * summary or a searcher, calls OnShow when loaded and again on Try again, and closes with
 * DialogResult true for OK or false for Cancel.
 */
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Simulator.Update.Library;
using Lleap.Ui.Base.Bases.Windows;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    public partial class ConfirmWindowsUpdateWindow : LleapBaseWindow
    {
        public ConfirmWindowsUpdateWindow(Window owner, Version manikinVersion, AvailableWindowsUpdatesSummary updates, Func<AvailableWindowsUpdatesSummary> updateSearcher, bool isStandAloneUpdate, LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            Owner = owner;
            InitializeComponent();
            // The manikin version only decides whether the maintenance option is shown.
            DataContext = new ConfirmWindowsUpdateViewModel(updates, updateSearcher, isStandAloneUpdate, manikinVersion);
        }

        public ConfirmWindowsUpdateViewModel ViewModel => DataContext as ConfirmWindowsUpdateViewModel;


        private void OK_Click(object sender, RoutedEventArgs e)
        {
            LocalClickEventHandler(sender, e);
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            LocalClickEventHandler(sender, e);
            DialogResult = false;
            Close();
        }

        private void TryAgain_Click(object sender, RoutedEventArgs e)
        {
            LocalClickEventHandler(sender, e);
            // If an earlier search already produced a summary, this only recomputes the texts
            // instead of searching again.
            ViewModel.OnShow();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.OnShow();
        }
    }
}
