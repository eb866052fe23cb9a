namespace Valvavel.WebApp.Framework
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Locks the entire UI.
    /// </summary>
    public static class ModalUIBlocker
    {
        /// <summary>
        /// Non-null only between Block and Unblock. Unblock drops it, so each Block builds a new
        /// popup with its own status text.
        /// </summary>
        static Popup _popup;

        /// <summary>
        /// Gets a value indicating whether the owning control is blocking user interaction
        /// with the rest of the application.
        /// </summary>
        /// <value>
        /// <c>True</c> if the control is blocking; otherwise <c>false</c>.
        /// </value>
        public static bool IsBlocking
        {
            get { return _popup != null && _popup.IsOpen; }
        }

        /// <summary>
        /// Blocks the user interface, shows the working spinner graphic and the default status text.
        /// </summary>
        public static void Block()
        {
            Block(null);
        }

        /// <summary>
        /// Blocks the user interface, shows the working spinner graphic and the specified status text.
        /// </summary>
        /// <param name="statusText">The text to display.</param>
        public static void Block(string statusText)
        {
            // Block and Unblock must be paired. A second Block while blocking throws, and the
            // status text is applied only when the popup is built.
            if (_popup == null)
            {
                _popup = new Popup();

                var grid = new Grid
                            {
                                Cursor = Cursors.Wait,
                                Background = new SolidColorBrush(Colors.Transparent)
                            };

                var workingPrompt = new UIBlockerWorkingPrompt();
                if (statusText != null)
                    workingPrompt.StatusText = statusText;

                grid.Children.Add(workingPrompt);

                _popup.Child = grid;

                // Size the grid to the plugin content before opening. The Resized handler keeps it
                // covering the whole area afterwards.
                UpdateSize();

                Application.Current.Host.Content.Resized += PluginResized;
            }
            else if (IsBlocking)
                throw new System.InvalidOperationException("Blocking is already invoked");

            _popup.IsOpen = true;
        }

        /// <summary>
        /// Unblocks the user interface.
        /// </summary>
        public static void Unblock()
        {
            // Unblock without a matching Block throws.
            if (!IsBlocking)
                throw new System.InvalidOperationException("You must call Block() first");

            // Detach before _popup is cleared so a later resize cannot run UpdateSize against a
            // null popup.
            Application.Current.Host.Content.Resized -= PluginResized;

            ((FrameworkElement)_popup.Child).Cursor = Cursors.Arrow;
            _popup.IsOpen = false;

            _popup = null;
        }

        static void PluginResized(object sender, System.EventArgs e)
        {
            UpdateSize();
        }

        static void UpdateSize()
        {
            var fe = _popup.Child as FrameworkElement;
            fe.Width = Application.Current.Host.Content.ActualWidth;
            fe.Height = Application.Current.Host.Content.ActualHeight;
        }
    }
}
