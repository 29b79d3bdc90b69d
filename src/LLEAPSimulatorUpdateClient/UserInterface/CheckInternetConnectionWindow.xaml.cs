/*
 * Dialog that hosts the connectivity check. Once loaded, and again on each retry, it starts the
 * view model's check with callbacks that close the window: false on cancel, true on success.
 */
using System.Windows;
using System.Windows.Controls;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Bases.Windows;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    public partial class CheckInternetConnectionWindow : LleapBaseWindow
    {
        public CheckInternetConnectionWindow(Window owner, API api, LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            InitializeComponent();
            Owner = owner;
            DataContext = new CheckInternetConnectionViewModel(api);
        }

        CheckInternetConnectionViewModel ViewModel => DataContext as CheckInternetConnectionViewModel;
       
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // The success callback calls this with null arguments from the dispatcher; any
            // exception from setting DialogResult or from closing is swallowed.
            try
            {
                DialogResult = true;
                Close();
            }
            catch { }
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
            // Reuses the same callbacks as the first run, so a later success or cancel still
            // closes this dialog.
            ViewModel.OnShow(
                ()=>
                {
                    Cancel_Click(null, null);
                },
                () =>
                {
                    OK_Click(null, null);
                }
                );
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.OnShow(
                () =>
                {
                    Cancel_Click(null, null);
                },
                () =>
                {
                    OK_Click(null, null);
                }
                );
        }

    }
}
