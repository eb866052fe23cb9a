/*
 * Drives a modal progress window whose status text, progress bar and cancel behavior can be set
 * from any thread. Each property setter stores its value in a field straight away and queues the
 * matching control update through Synchronizer.InvokeAsync, so a getter returns the latest value
 * even before the UI has caught up. The cancel mode decides two things: whether the close and
 * cancel buttons appear, and whether OnClosing refuses a close request. In the refusing modes,
 * only the public Close sets the flag that lets a close through. Once the dialog has closed, the
 * root visual is enabled again.
 */
using System;
using System.Windows.Controls;
using Valvavel.WebApp.Framework;
using System.ComponentModel;
using System.Windows;

namespace Valvavel.Device.JamMan
{
    public partial class FileProgressDialog : ChildWindow
    {
        #region Fields
        /// <summary>
        /// The chosen cancel behavior. The click handler and OnClosing read it, so it takes effect
        /// at once, while button visibility follows later on the UI thread.
        /// </summary>
        DialogCancelMode _cancelMode;
        /// <summary>
        /// Set when the user asks to cancel in a mode that does not close the dialog; the owner
        /// reads it through Canceling to stop its work. Nothing in this class resets it.
        /// </summary>
        bool _canceling;
        bool _canCloseNow; // this decouples closing from requesting close, allow us intercept request
        double _value;
        double _max;
        string _statusText;
        bool _isIndeterminate;
        #endregion

        #region Constructors
        public FileProgressDialog()
        {
            InitializeComponent();
            // The backing fields start from the values set in XAML, so the getters agree with the
            // controls before any setter runs.
            _value = _progressBar.Value;
            _max = _progressBar.Maximum;
            _statusText = _statusTextBlock.Text;
            // The circular indicator starts with the dialog. ProgressIsIndeterminate never touches
            // it; that property only hides or shows the bar.
            _circularProgressIndicator.Start();
        }
        #endregion

        #region Properties
        public double ProgressMax
        {
            get
            {
                return _max;
            }

            // The control update is only queued while the field is written now, so reading
            // ProgressMax right after setting it returns the new value even if the bar has not
            // changed yet.
            set
            {
                Synchronizer.InvokeAsync(() =>
                {
                    _progressBar.Maximum = value;
                });
                _max = value;
            }
        }

        public double ProgressValue
        {
            get
            {
                return _value;
            }

            set
            {
                Synchronizer.InvokeAsync(() =>
                    {
                        _progressBar.Value = value;
                    });
                _value = value;
            }
        }

        public string StatusText
        {
            get
            {
                return _statusText;
            }

            set
            {
                Synchronizer.InvokeAsync(() =>
                {
                    _statusTextBlock.Text = value;
                });
                _statusText = value;
            }
        }

        public bool ProgressIsIndeterminate
        {
            get
            {
                return _isIndeterminate;
            }

            set
            {
                Synchronizer.InvokeAsync(() =>
                {
                    // Indeterminate progress collapses the bar, leaving only the circular
                    // indicator visible, rather than switching the bar to another style.
                    _progressBar.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                });
                _isIndeterminate = value;
            }
        }

        public DialogCancelMode CancelMode
        {
            get
            {
                return _cancelMode;
            }
            set
            {
                _cancelMode = value;
                Synchronizer.InvokeAsync(() =>
                {
                    // Only Disallowed hides the close and cancel buttons; CloseOnCancel and
                    // ClientCloses both show them.
                    this.HasCloseButton = (value != DialogCancelMode.Disallowed);
                    CancelButton.Visibility = this.HasCloseButton ? Visibility.Visible : Visibility.Collapsed;
                });
            }
        }

        public bool Canceling
        {
            get { return _canceling; }
        }
        #endregion

        #region Events
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // CloseOnCancel closes at once through DialogResult. Any other mode only records the
            // request and disables the button so it cannot be pressed twice; the owner then
            // finishes its work and calls Close.
            if (_cancelMode == DialogCancelMode.CloseOnCancel)
            {
                this.DialogResult = false;
            }
            else
            {
                _canceling = true;
                CancelButton.IsEnabled = false;
                StatusText = "Cancelling. Please wait.";
            }
        }
        #endregion

        #region Events - Overrides
        protected override void OnClosing(CancelEventArgs e)
        {
            // A close requested by the user arrives with _canCloseNow still false. In Disallowed
            // and ClientCloses modes it is refused, so the owner decides when the dialog goes
            // away.
            if (!_canCloseNow) // typically a result of our cleanup stuff
            {
                if (_cancelMode == DialogCancelMode.Disallowed || _cancelMode == DialogCancelMode.ClientCloses)
                    e.Cancel = true;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            // Sets the root visual's IsEnabled back to true after every close, whichever path led
            // to it.
            Application.Current.RootVisual.SetValue(Control.IsEnabledProperty, true); // we disable the root / default, when we show the dialog
        }
        #endregion

        #region Methods
        /// <summary>
        /// Hides the base Close, so only callers holding a FileProgressDialog reference take this
        /// path. Setting _canCloseNow first lets OnClosing accept the close. The close is
        /// dispatched with Synchronizer.Invoke, not with the InvokeAsync that the setters use.
        /// </summary>
        public new void Close() // for synchronized calls (particularly from background threads) to this method
        {
            _canCloseNow = true;
            Synchronizer.Invoke(() =>
            {
                base.Close();
            });
        }
        #endregion
    }
}
