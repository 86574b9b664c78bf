using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Framework.UI
{
    /// <summary>
    /// Searches of the visual tree.
    /// </summary>
    public static class WpfUtilities
    {
        /// <summary>
        /// The first visual descendant of type T, depth first, or null.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            foreach (var child in parent.FindVisualChildren<T>())
                return child;
            return null;
        }

        /// <summary>
        /// Every visual descendant of type T, depth first.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    yield return found;
                foreach (var descendant in child.FindVisualChildren<T>())
                    yield return descendant;
            }
        }
    }
}
