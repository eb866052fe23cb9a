/*
 * A lookless control with no behaviour of its own; its appearance comes from the default style
 * keyed to its type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Valvavel.WebApp.Framework
{
    public class DragHilite : Control
    {
        public DragHilite()
        {
            this.DefaultStyleKey = typeof(DragHilite);
        }
    }
}
