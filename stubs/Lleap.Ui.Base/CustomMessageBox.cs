// Replacement of the outside library Lleap.Ui.Base: a message box whose buttons can have other titles.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Lleap.Ui.Base.Helpers
{
    /// <summary>
    /// A dialog with the message, an optional second text and the buttons of a MessageBoxButton;
    /// buttonTitles gives a button another title. Result is the button pressed (None when closed otherwise).
    /// </summary>
    public class CustomMessageBox : Window
    {
        public CustomMessageBox(string message, string title, MessageBoxButton buttons, Dictionary<MessageBoxResult, string> buttonTitles, string additionalMessage)
        {
            Title = title;
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 480 };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(additionalMessage))
            {
                panel.Children.Add(new TextBlock { Text = additionalMessage, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            foreach (var result in Results(buttons))
            {
                var button = new Button
                {
                    Content = buttonTitles != null && buttonTitles.TryGetValue(result, out var custom) ? custom : result.ToString(),
                    MinWidth = 80,
                    Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = result == MessageBoxResult.OK || result == MessageBoxResult.Yes,
                    IsCancel = result == MessageBoxResult.Cancel
                };
                button.Click += (sender, e) =>
                {
                    Result = result;
                    Close();
                };
                row.Children.Add(button);
            }
            panel.Children.Add(row);
            Content = panel;
        }

        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        private static MessageBoxResult[] Results(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OKCancel: return new[] { MessageBoxResult.OK, MessageBoxResult.Cancel };
                case MessageBoxButton.YesNo: return new[] { MessageBoxResult.Yes, MessageBoxResult.No };
                case MessageBoxButton.YesNoCancel: return new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel };
                default: return new[] { MessageBoxResult.OK };
            }
        }
    }
}
