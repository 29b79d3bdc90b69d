// Replacement of the outside library Lleap.Ui.Base: the header bar of a window.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Lleap.Ui.Base.Resources.Life.WPFComponents
{
    /// <summary>
    /// Shows the title of the window it is in.
    /// </summary>
    public class LifeWindowHeader : Border
    {
        public LifeWindowHeader()
        {
            var title = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 8, 12, 8) };
            Child = title;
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
