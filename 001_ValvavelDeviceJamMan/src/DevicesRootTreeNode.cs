/*
 * Builds the fixed "Devices" root of a library tree and keeps its child list in step with the
 * device end points reported by DesktopIntegrationManager. The constructor first adds a node for
 * each end point already present, then subscribes to the manager's added and removed events for
 * later changes. Each new end point is checked against DeviceInfo's minimum firmware version:
 * compatible devices are initialized and listed, while outdated ones only get an optional firmware
 * update check and are never added. Its name, flags and ID are constants whose setters throw, and
 * its hierarchy children are the listed devices.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
    public class DevicesRootTreeNode : HierarchyMemberBase, ITreeNode, INotifyPropertyChanged
    {
        #region Construction and deconstruction

        public DevicesRootTreeNode(LibraryViewModel owner, LocalLibrary library)
        {
            // Only the library is required; owner may be null and is returned unchanged as Parent.
            if (library == null) throw new ArgumentNullException("library");
            _owner = owner;
            _library = library;

            // Discover pre-existing device end points
            foreach (EndPoint endPoint in DesktopIntegrationManager.Instance.DeviceEndPoints)
            {
                // Existing end points are handled with the same logic as later ones, including the
                // firmware prompt.
                OnDeviceEndPointCreated(endPoint);
            }

            // Track future device end points
            DesktopIntegrationManager.Instance.EndPointAdded += (sender, args) => OnDeviceEndPointCreated(args.EndPoint);
            // Removal matches by reference, so the same EndPoint object passed to the added event
            // must come back here.
            DesktopIntegrationManager.Instance.EndPointRemoved += (sender, args) => OnDeviceEndPointDeleted(args.EndPoint);
        }

        #endregion

        public string Caption
        {
            get { return Name; }
        }

        public string SmallImage
        {
            get { return "/Graphics/Small/Devices.png"; }
        }

        public bool IsRenamable
        {
            get { return false; }
        }

        public string Name
        {
            get { return "Devices"; }
            set { throw new NotImplementedException(); }
        }

        public bool IsRenaming
        {
            get { return false; }
            set { throw new NotImplementedException(); }
        }

        public bool IsSelectable
        {
            get { return false; }
        }

        public bool IsLoading
        {
            get { return false; }
            set { throw new NotImplementedException(); }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Every property of this node is constant, so handlers are accepted and dropped and no
            // change is ever raised.
            add { }
            remove { }
        }

        public ObservableCollection<JamManDeviceTreeNode> Devices
        {
            get
            {
                // Created on first access, which can happen from the constructor while existing
                // end points are processed.
                if (_devices == null)
                {
                    // The owner collection is built with this root as its owner.
                    _devices = new OwnerCollection<JamManDeviceTreeNode, DevicesRootTreeNode>(this);
                }
                return _devices;
            }
        }

        private void OnDeviceEndPointCreated(EndPoint endPoint)
        {
            // The node is created before the version check because the update path also needs it,
            // even though that node is not listed.
            JamManDeviceTreeNode deviceNode = new JamManDeviceTreeNode(endPoint, _library);

            // Devices with outdated firmware are offered an update instead of being listed.
            Version minVersion = DeviceInfo.GetMinRequiredFirmwareVersion(endPoint.FamilyID, endPoint.ProductID);
            if (endPoint.SoftwareVersion < minVersion)
            {
                // The modal prompt blocks until the user answers; Cancel leaves the device neither
                // listed nor updated.
                MessageBoxResult result = System.Windows.MessageBox.Show(
                    "The device " + endPoint.InstanceName + " requires newer firmware for compatibility with JamManager. "
                    + "Would you like to check for updates now?",
                    "Firmware Update Required",
                    MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    // The update check is started on a node that is not in Devices, so the tree
                    // does not show it.
                    deviceNode.BeginFirmwareUpdateCheck(false);
                }
            }
            else
            {
                // Initialization starts before the node is added, so the tree may show it while
                // initialization is still running.
                deviceNode.BeginInitialize();
                Devices.Add(deviceNode);
            }
        }

        private void OnDeviceEndPointDeleted(EndPoint endPoint)
        {
            JamManDeviceTreeNode deviceNode = Devices.FirstOrDefault((d) => object.ReferenceEquals(d.DeviceEndPoint, endPoint));
            // An end point whose device was never listed, such as one held back for old firmware,
            // finds no node and is ignored.
            if (deviceNode != null)
            {
                Devices.Remove(deviceNode);
            }
        }

        #region Implementation of HierarchyMemberBase

        [IgnoreDataMember]
        public override Guid ID
        {
            // A fixed GUID, so this root has the same ID on every run; IgnoreDataMember keeps it
            // out of data contract serialization.
            get { return new Guid("5222FC85-F4CC-4626-91F5-40CD4108A9E6"); }
            set { throw new NotImplementedException(); }
        }

        public override IHierarchyMember Parent
        {
            get { return _owner; }
        }

        protected override System.Collections.Generic.IEnumerable<IHierarchyMember> Children
        {
            get
            {
                // Yields the current Devices contents lazily, so changes made while a caller
                // enumerates reach that enumeration.
                foreach (IHierarchyMember device in Devices)
                {
                    yield return device;
                }
            }
        }
        #endregion

        #region Member Variables

        private ObservableCollection<JamManDeviceTreeNode> _devices;
        private LocalLibrary _library;
        private LibraryViewModel _owner;
        #endregion
    }
}
