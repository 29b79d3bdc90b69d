/*
 * User control listing modules. It creates its own view model, initialises it asynchronously
 * whenever Loaded fires, and keeps forced updates of the module with IDModule "LLEAP" apart from
 * those of all other modules.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LLEAPSimulatorUpdateClient.Helpers;
using Lleap.Ui.Base.Bases.UserControls;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    public partial class ModuleStatusView : LleapBaseSpecialIotUserControl
    {
        private ModuleStatusViewModel ViewModel => DataContext as ModuleStatusViewModel;

        public ModuleStatusView()
        {
            InitializeComponent();
            DataContext = new ModuleStatusViewModel();

            // Loaded can fire again if the control is removed and re-added to the visual tree, and
            // each time InitAsync is awaited anew.
            Loaded += async (sender, routedEventArgs) =>
            {
                await ViewModel.InitAsync();
            };
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a CheckBox, or a context that is not a ModuleViewModel,
                // throws on the next lines and is ignored by the catch.
                var checkBox = sender as CheckBox;
                var model = checkBox.DataContext as ModuleViewModel;
                // Forcing the "LLEAP" module clears the forced flag on every other module, and
                // forcing any other module clears it on "LLEAP", so checking one side unchecks the
                // other.
                if (model.ForcedUpdate && model.IDModule == "LLEAP")
                {
                    foreach (ModuleViewModel dataContextModule in ViewModel.Modules)
                    {
                        if (dataContextModule.IDModule != "LLEAP")
                        {
                            dataContextModule.ForcedUpdate = false;
                        }
                    }
                }
                if (model.ForcedUpdate && model.IDModule != "LLEAP")
                {
                    foreach (ModuleViewModel dataContextModule in ViewModel.Modules)
                    {
                        if (dataContextModule.IDModule == "LLEAP")
                        {
                            dataContextModule.ForcedUpdate = false;
                        }
                    }
                }
            }
            catch { }
        }
    }
}
