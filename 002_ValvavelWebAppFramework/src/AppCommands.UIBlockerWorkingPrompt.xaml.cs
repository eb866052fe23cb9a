/*
 * Code-behind that starts the working indicator as soon as the control is built and passes
 * StatusText straight through to the status text block.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Valvavel.WebApp.Framework
{
    public partial class UIBlockerWorkingPrompt : UserControl
    {
        public UIBlockerWorkingPrompt()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates _workingIndicator.
            _workingIndicator.Start();
        }

        public string StatusText
        {
            get
            {
                return _statusTextBlock.Text;
            }
            set
            {
                _statusTextBlock.Text = value;
            }
        }
    }
}
