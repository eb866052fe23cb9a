/*
 * A tree view item that registers a left-button-down handler with handledEventsToo set to true, so
 * the handler runs even for clicks that inner controls already marked handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Divelements.SandRibbon;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
    public class LibraryTreeViewItem : TreeViewItem
    {
        public LibraryTreeViewItem()
        {
            this.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(MouseLeftButtonDownHandler), true);
        }

        private void MouseLeftButtonDownHandler(object sender, MouseButtonEventArgs args)
        {
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }
    }
}
