// Stand-in for the Silverlight Toolkit's visual tree extension methods.
using System.Collections.Generic;
using System.Windows.Media;

namespace System.Windows.Controls.Primitives
{
    public static class VisualTreeExtensions
    {
        /// <summary>All the visual descendants, depth first, not the element itself.</summary>
        public static IEnumerable<DependencyObject> GetVisualDescendants(this DependencyObject element)
        {
            var count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                yield return child;
                foreach (var descendant in child.GetVisualDescendants())
                    yield return descendant;
            }
        }

        /// <summary>The element's bounds in the other element's coordinates, or null.</summary>
        public static Rect? GetBoundsRelativeTo(this FrameworkElement element, UIElement otherElement)
        {
            var size = element.SyntheticSize;
            return element.TransformToVisual(otherElement).TransformBounds(new Rect(0, 0, size, size));
        }
    }
}
