/*
 * Lets a ScrollViewer bring into view the item whose Tag matches a string set on the viewer
 * through an attached property. Each time the value changes, the handler walks every generated
 * container of the ItemsControl held as the viewer's content. For each container it takes the
 * first visual child and compares that child's Tag with the new value. A matching element that is
 * not at least partly in view is scrolled to, using its vertical midpoint as the offset. Any
 * exception raised during the walk is logged and swallowed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LLEAPSimulatorUpdateClient.Helpers
{
    public class CustomTagScroller
    {
        /// <summary>
        /// Defaults to an empty string, and the change handler acts only when the property is set
        /// on a ScrollViewer.
        /// </summary>
        public static readonly DependencyProperty AutoScrollProperty = DependencyProperty.RegisterAttached("AutoScroll", typeof(string), typeof(CustomTagScroller), new PropertyMetadata("", AutoScrollPropertyChanged));


        public static string GetAutoScroll(DependencyObject obj)
        {
            return (string) obj.GetValue(AutoScrollProperty);
        }

        public static void SetAutoScroll(DependencyObject obj, string value)
        {
            obj.SetValue(AutoScrollProperty, value);
        }

        private static void AutoScrollPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var scrollViewer = d as ScrollViewer;
            if (scrollViewer != null)
            {
                try
                {
                   var itemsControl = scrollViewer.Content as ItemsControl;
                    // If the content is not an ItemsControl, this null dereference throws into the
                    // catch below and nothing scrolls.
                    for (var i = 0; i < itemsControl.Items.Count; i++)
                    {
                        var itemToScrollTo = VisualTreeHelper.GetChild(itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter, 0) as FrameworkElement;
                        // A tag matches when it equals the new value.
                        if (Equals(itemToScrollTo.Tag, e.NewValue))
                        {
                            if (!IsFullyOrPartiallyVisible(itemToScrollTo, scrollViewer))
                            {
                                // For example, an item 40 high at y 200 maps the point (0, 20) to
                                // y 220, so the offset puts the item's midpoint at the top edge.
                                var position = itemToScrollTo.TransformToAncestor(itemsControl).Transform(new Point(0, itemToScrollTo.RenderSize.Height / 2));
                                scrollViewer.ScrollToVerticalOffset(position.Y);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Info(ex, "Scrolling exception");
                }
            }
        }

        private static bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
        {
            const int MARGIN = 5;
            // Both rectangles are shrunk by 5 on every side. With a viewport 100 high (inner y
            // 5–95), a child 30 high at y 92 maps to 97–117 and counts as hidden even though 8
            // pixels show.
            var bounds = child.TransformToAncestor(scrollViewer).TransformBounds(new Rect(new Point(MARGIN, MARGIN), new Point(child.RenderSize.Width - MARGIN, child.RenderSize.Height  - MARGIN)));
            var rect = new Rect(new Point(MARGIN, MARGIN), new Point(scrollViewer.RenderSize.Width  - MARGIN, scrollViewer.RenderSize.Height - MARGIN));

            return rect.IntersectsWith(bounds);
        }
    }
}
