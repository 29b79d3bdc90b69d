/*
 * Confirmation dialog: each button first passes its click to LocalClickEventHandler, then closes
 * the window with DialogResult true for OK and false for Cancel, which the caller reads as the
 * answer.
 */
using System.Windows;
using System.Windows.Controls;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Bases.Windows;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    public partial class ConfirmWindowsActivationWindow : LleapBaseWindow
    {
        public ConfirmWindowsActivationWindow(Window owner, LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            Owner = owner;
            InitializeComponent();
        }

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

    }
}
