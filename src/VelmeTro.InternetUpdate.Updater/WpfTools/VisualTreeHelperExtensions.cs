/*
 * Returns the nearest visual ancestor of type T, or null when there is none. The search starts at
 * the parent, so the object itself is skipped.
 */
using System.Windows;
using System.Windows.Media;

namespace VelmeTro.InternetUpdate.Updater.WpfTools
{
    static class VisualTreeHelperExtensions
    {
        public static T FindAncestor<T>(DependencyObject dependencyObject) where T : class
        {
            DependencyObject target = dependencyObject;
            do
            {
                target = VisualTreeHelper.GetParent(target);
            }
            while (target != null && !(target is T));
            return target as T;
        }
    }
}
