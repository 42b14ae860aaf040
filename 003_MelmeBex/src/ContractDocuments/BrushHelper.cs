/*
 * Binds a brush property of an element (named as text: "Background", "Foreground", "Fill",
 * "BorderBrush") to a theme resource key, as a dynamic resource, so the colour follows the theme.
 * Returns the element so the call can be chained inside object initialisers.
 */
using System.ComponentModel;
using System.Windows;

namespace ContractDocuments
{
    internal static class BrushHelper
    {
        public static T SetBrush<T>(T element, string property, string resourceKey) where T : FrameworkElement
        {
            if (element == null || string.IsNullOrEmpty(property) || string.IsNullOrEmpty(resourceKey)) return element;
            var dp = DependencyPropertyDescriptor.FromName(property, element.GetType(), element.GetType())?.DependencyProperty;
            if (dp != null) element.SetResourceReference(dp, resourceKey);
            return element;
        }

        public static T ApplyBrush<T>(this T element, string property, string resourceKey) where T : FrameworkElement
            => SetBrush(element, property, resourceKey);
    }
}
