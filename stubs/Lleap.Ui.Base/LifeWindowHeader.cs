// Replacement of the outside library Lleap.Ui.Base: the header bar of a window.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Lleap.Ui.Base.Resources.Life.WPFComponents
{
    /// <summary>
    /// Shows the title of the window it is in, and a close button bound to the CloseCommand of
    /// its data context (hidden where the data context has none).
    /// </summary>
    public class LifeWindowHeader : Border
    {
        public LifeWindowHeader()
        {
            var title = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 8, 12, 8) };
            var close = new Button { Content = "✕", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 4, 8, 4), ToolTip = "Close" };
            close.SetBinding(Button.CommandProperty, new Binding("CloseCommand"));
            var hiddenWithoutCommand = new Style(typeof(Button));
            hiddenWithoutCommand.Triggers.Add(new Trigger { Property = Button.CommandProperty, Value = null, Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) } });
            close.Style = hiddenWithoutCommand;
            var bar = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            bar.Children.Add(close);
            bar.Children.Add(title);
            Child = bar;
            Background = Brushes.Gainsboro;
            Loaded += (sender, e) =>
            {
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title)) { Source = window });
                }
            };
        }
    }
}
