/*
 * Backs an About dialog that shows the application's assembly version, the runtime version and one
 * line for each device listed under the given devices tree node. The constructor sets the dialog
 * as its own data context, so the XAML binds directly to the read-only caption properties. The OK
 * and Cancel handlers only set DialogResult to true or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Valvavel.Device.JamMan
{
    public partial class AboutDialog : ChildWindow
    {
        private DevicesRootTreeNode _devicesTreeNode;

        public AboutDialog(DevicesRootTreeNode devicesTreeNode)
        {
            InitializeComponent();
            _devicesTreeNode = devicesTreeNode;
            // Must follow InitializeComponent so the bindings declared in the XAML resolve against
            // this instance's caption properties.
            DataContext = this;
        }

        public string AppVersionCaption
        {
            get
            {
                // Parses the executing assembly's full display name back into an AssemblyName to
                // read its Version component.
                string assemblyInfo = Assembly.GetExecutingAssembly().FullName;
                var assemblyName = new System.Reflection.AssemblyName(assemblyInfo);
                return "Version " + assemblyName.Version;
            }
        }

        public string SilverlightVersionCaption
        {
            get
            {
                // Environment.Version is the version of the running runtime.
                return "Silverlight version " + Environment.Version;
            }
        }

        public IEnumerable<string> DeviceVersionCaptions
        {
            get
            {
                // A dialog built with a null node still opens, with an empty device list instead
                // of a NullReferenceException.
                if (_devicesTreeNode != null)
                {
                    // The query is deferred, so it reads the Devices collection each time the
                    // result is enumerated.
                    return _devicesTreeNode.Devices.Select((d) => d.Caption + " version " + d.DeviceEndPoint.SoftwareVersion);
                }
                else
                {
                    return Enumerable.Empty<string>();
                }
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
