using Microsoft.UI.Xaml.Media;

namespace ElmeVio
{
    public static partial class MauiProgram
    {
        /// <summary>
        /// Walks the visual tree below parent depth-first and returns the first element of type T, or
        /// null when there is none.
        /// </summary>
        private static T? FindChild<T>(Microsoft.UI.Xaml.DependencyObject parent) where T : Microsoft.UI.Xaml.DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                {
                    return found;
                }

                var descendant = FindChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }
    }
}
