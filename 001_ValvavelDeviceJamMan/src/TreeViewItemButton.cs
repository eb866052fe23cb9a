/*
 * A Button that attaches a MouseExtender to itself and re-raises the extender's left double-click
 * as LeftMouseButtonDoubleClick, with the button as sender.
 */
namespace Valvavel.Device.JamMan {

    #region REFERENCES

    using System;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Valvavel.WebApp.Framework;

    #endregion

    public class TreeViewItemButton : Button {
        private MouseExtender _mouseExtender;

        public TreeViewItemButton() {
            _mouseExtender = new MouseExtender();
            _mouseExtender.Element = this;
            _mouseExtender.MouseLeftButtonDoubleClick += new MouseButtonEventHandler(_mouseExtender_MouseLeftButtonDoubleClick);
        }

        private void _mouseExtender_MouseLeftButtonDoubleClick(object sender, MouseButtonEventArgs e) {
            // With no subscribers the double click is ignored.
            if (LeftMouseButtonDoubleClick != null) {
                LeftMouseButtonDoubleClick(this, e);
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            // While the extender reports DoubleClickPending, the press is marked handled before
            // the base Button processes it.
            e.Handled = _mouseExtender.DoubleClickPending;
            base.OnMouseLeftButtonDown(e);
        }

        public event EventHandler<MouseButtonEventArgs> LeftMouseButtonDoubleClick;
    }
}
