using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valvavel.WebApp.Framework
{
    public static class Extensions
    {
        /// <summary>
        /// Runs the item action on one item at a time: an item calls the continuation it is given
        /// to start the next one, and after the last one the completion (if any) runs. An item that
        /// never continues stops the chain there.
        /// </summary>
        public static void ForEachAsync<T>(this IEnumerable<T> items, Action<T, Action> itemAction, Action completion)
        {
            var enumerator = items.GetEnumerator();
            Action next = null;
            next = () =>
            {
                if (enumerator.MoveNext())
                    itemAction(enumerator.Current, next);
                else if (completion != null)
                    completion();
            };
            next();
        }

        /// <summary>The message for the user: the caller's text, then the exception's.</summary>
        public static string FormatExceptionMessage(this Exception ex, string message)
        {
            return FormatExceptionMessage(ex, message, null);
        }

        /// <summary>The message for the user: the caller's text, the exception's, then the question.</summary>
        public static string FormatExceptionMessage(this Exception ex, string message, string suggestion)
        {
            var text = new StringBuilder(message);
            if (ex != null)
                text.Append("\n\n").Append(ex.Message);
            if (!string.IsNullOrEmpty(suggestion))
                text.Append("\n\n").Append(suggestion);
            return text.ToString();
        }

        public static string Quoted(this string s)
        {
            return "\"" + s + "\"";
        }

        /// <summary>The nearest visual ancestor of the type, or null.</summary>
        public static T GetVisualAncestorOfType<T>(this DependencyObject o) where T : DependencyObject
        {
            for (var parent = VisualTreeHelper.GetParent(o); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                var match = parent as T;
                if (match != null)
                    return match;
            }
            return null;
        }

        /// <summary>All the visual descendants of the type.</summary>
        public static IEnumerable<T> GetVisualDescendentsOfType<T>(this DependencyObject o) where T : DependencyObject
        {
            return o.GetVisualDescendants().OfType<T>();
        }

        /// <summary>Whether the keyboard focus is on the element or below it.</summary>
        public static bool ContainsFocus(this UIElement element)
        {
            var focused = FocusManager.GetFocusedElement() as DependencyObject;
            for (; focused != null; focused = VisualTreeHelper.GetParent(focused))
            {
                if (focused == element)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a context-menu item for the command, bound through CommandBinder so that the router
        /// runs it and enables it.
        /// </summary>
        public static MenuItem AddCommandItem(this ItemCollection items, Command command, string imageUri)
        {
            var item = new MenuItem
            {
                Header = command.DefaultCaption,
                Icon = new Image { Source = new BitmapImage(new Uri(imageUri, UriKind.RelativeOrAbsolute)) }
            };
            CommandBinder.SetCommandValue(item, command);
            CommandBinder.SetEvent(item, "Click");
            CommandBinder.SetTextProperty(item, "Header");
            items.Add(item);
            return item;
        }
    }
}
