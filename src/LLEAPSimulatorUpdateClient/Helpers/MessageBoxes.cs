/*
 * Shows standard and custom message boxes from any thread. Each method checks whether it runs on
 * the application dispatcher's thread. If it does not, it moves the dialog there with a
 * synchronous Dispatcher.Invoke, so the caller blocks until the box closes and still gets the
 * result. Standard boxes are owned by the main window.
 */
using Lleap.Ui.Base.Helpers;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace LLEAPSimulatorUpdateClient.Helpers
{
    public static class MessageBoxes
    {
        public static void ShowMessage(string text, string title)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                MessageBox.Show(Application.Current.MainWindow, text, title);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Action)delegate
                {
                    MessageBox.Show(Application.Current.MainWindow, text, title, MessageBoxButton.OK);
                });
            }
        }


        public static MessageBoxResult ShowMessage(string text, string title, MessageBoxButton buttons)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                return MessageBox.Show(Application.Current.MainWindow, text, title, buttons);
            }
            // This initial Cancel is replaced by the user's choice when the synchronous Invoke
            // returns.
            MessageBoxResult res = MessageBoxResult.Cancel;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Action)delegate
            {
                res = MessageBox.Show(Application.Current.MainWindow, text, title, buttons);
            });
            return res;
        }

        /// <summary>
        /// Builds a CustomMessageBox with optional button captions and extra text, shows it modally
        /// and returns its Result. The box is created on the dispatcher thread because WPF windows
        /// must be created on the thread that shows them.
        /// </summary>
        public static MessageBoxResult ShowCustomMessage(string message, string title, MessageBoxButton buttons, Dictionary<MessageBoxResult, string> buttonCustomTitles = null, string additionalMessage = null)
        {
            CustomMessageBox messageBox;
            if (Application.Current.Dispatcher.CheckAccess())
            {
                messageBox = new CustomMessageBox(message, title, buttons, buttonCustomTitles, additionalMessage);
                messageBox.ShowDialog();
                return messageBox.Result;
            }
            MessageBoxResult result = MessageBoxResult.None;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Action)delegate
            {
                messageBox = new CustomMessageBox(message, title, buttons, buttonCustomTitles, additionalMessage);
                messageBox.ShowDialog();
                result = messageBox.Result;
            });
            return result;
        }
    }
}
