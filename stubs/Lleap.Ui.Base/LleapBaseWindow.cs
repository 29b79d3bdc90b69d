// Replacement of the outside library Lleap.Ui.Base: the base of the program's windows.
using System.Windows;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace Lleap.Ui.Base.Bases.Windows
{
    /// <summary>
    /// A borderless window (its content draws the header) that records clicks as telemetry.
    /// </summary>
    public class LleapBaseWindow : Window
    {
        private readonly LleapEventHubHandlerService _telemetry;

        public LleapBaseWindow() : this(LleapEventHubHandlerService.Instance())
        {
        }

        public LleapBaseWindow(LleapEventHubHandlerService telemetry)
        {
            _telemetry = telemetry;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Records a click on the sender (a button, or nothing when called from code).
        /// </summary>
        protected void LocalClickEventHandler(object sender, RoutedEventArgs e)
        {
            _telemetry?.SendClickEventAsync($"{GetType().Name}.{(sender as FrameworkElement)?.Name}");
        }
    }
}
