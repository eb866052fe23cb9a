/*
 * Event data wrapping one TreeViewItem, fixed at construction and exposed read-only through Item;
 * null is stored as given.
 */
namespace Valvavel.Device.JamMan {

    #region REFERENCES

    using System;
    using System.Windows.Controls;

    #endregion

    public class TreeViewItemEventArgs : EventArgs {
        private TreeViewItem _item;

        public TreeViewItemEventArgs(TreeViewItem item) {
            _item = item;
        }

        public TreeViewItem Item {
            get { return _item; }
        }
    }
}
