/*
 * Wires the view model into the window: closing the window notifies it, its close request tells
 * App and then closes the window, a left-button press drags the window, and each F12 press flips
 * the view model's admin mode.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Bases.Windows;

namespace LLEAPSimulatorUpdateClient
{
    public partial class MainWindow : LleapBaseWindow
    {
        public MainWindow(
            MainViewModel vm,
            LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            InitializeComponent();
            Closing += MainWindow_Closing;
            vm.CloseRequest += Vm_CloseRequest;

            DataContext = vm;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            (DataContext as MainViewModel).OnClosed();

        }

        private void Vm_CloseRequest()
        {
            App.CloseRequest();
            // Close raises Closing, so the view model's OnClosed also runs on this path, after
            // App.CloseRequest.
            Close();
        }      

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Set on the first key event that sees F12 down, so auto-repeat while F12 is held does not
        /// toggle admin mode again. It is cleared only on a later key event that sees F12 up.
        /// </summary>
        private bool _adminKeyDown = false;
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.GetKeyStates(Key.F12) & KeyStates.Down) > 0 && !_adminKeyDown)
            {
                (DataContext as MainViewModel).ModuleStatus.IsAdminMode = !(DataContext as MainViewModel).ModuleStatus.IsAdminMode;
                _adminKeyDown = true;
            }
            else if ((Keyboard.GetKeyStates(Key.F12) & KeyStates.Down) <= 0 && _adminKeyDown)
            {
                _adminKeyDown = false;
            }
        }
    }
}
