/*
 * DownloadItem bundles a file's URL, hash and local name. The window hands these items and a
 * target folder to its view model, which reports the outcome through a callback that sets the
 * dialog result and closes the window. Holding the left mouse button drags the window.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LLEAPSimulatorUpdateClient.Helpers
{
    public class DownloadItem
    {
        public string Url { get; private set; }
        public string FileHash { get; private set; }
        public string LocalName { get; private set; }

        public DownloadItem(string url, string fileHash, string localName)
        {
            Url = url;
            FileHash = fileHash;
            LocalName = localName;
        }
    }

    public partial class DownloadWindow
    {
        public DownloadWindow(DownloadItem[] files, string targetFolder)
        {
            // The view model is set before InitializeComponent so that bindings find it when the
            // markup loads.
            DataContext = new DownloadWindowViewModel(files, targetFolder, true, success=> 
            {
                DialogResult = success;
                Close();
            });

            InitializeComponent();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }   
    }
}
