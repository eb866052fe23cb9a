/*
 * Presents a JamMan device endpoint as a tree node whose children are its memory banks.
 * Initialization loads the internal bank first. When that load finishes, with or without success,
 * the node loads the SD card bank if media is reported present. Later MediaPresent property
 * changes on the endpoint add or drop that external bank. Bank models live in an owner collection
 * that is lazily mirrored into JamManBankTreeNode objects, and any bank's dirty change is
 * re-raised as the device's DirtyStatusChanged. The node also runs the firmware update check,
 * download and shutdown prompt, guarded by the application-wide IsUpdating flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;
using Valvavel.Device.Greenglass;
using System.Collections.ObjectModel;
using System.Windows;

namespace Valvavel.Device.JamMan
{
    public class JamManDeviceTreeNode : HierarchyMemberBase, ITreeNode, IOwnable<DevicesRootTreeNode>
    {
        #region Constants
        /// <summary>
        /// The endpoint's MediaPresent property is compared to this value; 1 means a card is
        /// inserted, and any other value is treated as removal.
        /// </summary>
        private const int MediaPresent = 1;
        private const string InternalBankName = "Internal";
        private const string ExternalBankName = "External (SD Card)";
        #endregion

        #region Events

        public event EventHandler DirtyStatusChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Fields
        
        MirroringObservableCollection<JamManBankTreeNode, JamManBank> _patchBankViewModels;

        ObservableCollection<JamManBank> _patchBankModels;

        EndPoint _deviceEndPoint;

        LocalLibrary _library;

        /// <summary>
        /// The external bank's folder path is remembered so OnMediaRemoved can find that bank by
        /// FolderPath after the card is pulled.
        /// </summary>
        string _removableBankFolderPath;

        DevicesRootTreeNode _ownerNode;
        
        bool _isLoading;
        #endregion 

        #region Constructors
        public JamManDeviceTreeNode(EndPoint deviceEndPoint, LocalLibrary library)
        {
            if (deviceEndPoint == null)
                throw new ArgumentNullException();

            if(library == null)
                throw new ArgumentNullException();

            _deviceEndPoint = deviceEndPoint;
            _library = library;

            // Subscribing here means media insertion and removal are tracked from construction on,
            // even before BeginInitialize runs.
            _deviceEndPoint.PropertyChanged += new EventHandler<GreenglassPropertyChangedEventArgs>(_deviceEndPoint_PropertyChanged);
        }
        #endregion

        #region Public Methods

        public void BeginInitialize()
        {
            string internalBankPath = (string)_deviceEndPoint.SystemProperties[(PropertyID)PropertyIDPrivate.MemoryPath];

            // The media check sits in the completion callback, so the external bank is only
            // requested after the internal load finishes and is added after it. LoadBank runs the
            // callback on failure too, so a broken internal bank does not block the SD card.
            LoadBank(InternalBankName, internalBankPath, () =>
            {
                bool isMediaPresent = (int)_deviceEndPoint.SystemProperties[(PropertyID)(PropertyIDPrivate.MediaPresent)] == MediaPresent;

                if (isMediaPresent)
                {
                    OnMediaPresented();
                }
            });

            // The firmware check starts as soon as LoadBank returns, without waiting for its
            // callback, and honours the per-device next-check date.
            BeginFirmwareUpdateCheck(true);
        }

        public AudioFormat NativeAudioFormat
        {
            get
            {
                // Only the MemoryBits key is tested; when it exists, the sample rate and channel
                // properties are read as well. Without it the result is mono, 44100 Hz, 16-bit,
                // passed in channels, rate, bits order.
                if (DeviceEndPoint.SystemProperties.ContainsKey((PropertyID)PropertyIDPrivate.MemoryBits))
                {
                    var audioSampleBits = (int)DeviceEndPoint.SystemProperties[(PropertyID)PropertyIDPrivate.MemoryBits];
                    var audioSampleRate = (int)DeviceEndPoint.SystemProperties[(PropertyID)PropertyIDPrivate.MemorySampleRate];
                    var audioChannels = (int)DeviceEndPoint.SystemProperties[(PropertyID)PropertyIDPrivate.MemoryChannels];

                    return new AudioFormat(audioChannels, audioSampleRate, audioSampleBits);
                }
                else
                    return new AudioFormat(1, 44100, 16);
            }
        }

        public void BeginFirmwareUpdateCheck(bool checkDate)
        {
            // IsUpdating is global in AppSettings, so once any update is in progress no further
            // checks begin.
            if (AppSettings.Instance.IsUpdating) return;

            if (checkDate)
            {
                //Avoid checking repeatedly for updates to the same device
                var nextUpdateCheckDate = AppSettings.Instance.GetNextUpdateCheckDate(_deviceEndPoint);

                if (DateTime.Now < nextUpdateCheckDate)
                {
                    return;
                }
            }

            var updater = new UpdateEngine();

            updater.CheckForUpdatesAsync(
                _deviceEndPoint,
                AppSettings.Instance.UsePrereleaseUpdates,
                _deviceEndPoint.SoftwareVersion,
                (revisions) =>
            {
                // The flag is tested again because another check or update may have set it while
                // this request was pending.
                if (AppSettings.Instance.IsUpdating)
                    return;

                // The check is recorded before the user is asked anything. Declining therefore
                // suppresses prompts for this device until the next check date.
                AppSettings.Instance.SetUpdateChecked(_deviceEndPoint);

                if (revisions.Any())
                {
                    // Ordering ascending by Version and taking the last picks the highest
                    // revision; for versions 2, 5 and 3, version 5 is offered.
                    var updateRevision = revisions.OrderBy(r => r.Version).Last();

                    var result = MessageBox.Show(
                        "A firmware update (version " + updateRevision.Version + ") is available for your JamMan device. Do you want to install it?",
                        "Firmware Update Available",
                        MessageBoxButton.OKCancel);

                    if (result == MessageBoxResult.Cancel)
                        return;

                    // The flag is set before the download starts and cleared only in the failure
                    // handler; on success the application is shut down instead.
                    AppSettings.Instance.IsUpdating = true;

                    if (!string.IsNullOrEmpty(updateRevision.PreInstructions))
                    {
                        MessageBox.Show(updateRevision.PreInstructions, "Important", MessageBoxButton.OK);
                    }

                    // ProgressMax is 1, so the progress values handed to the callback are shown
                    // directly on a 0 to 1 scale.
                    var dlg = new FileProgressDialog()
                    {
                        Title = "Copying Firmware",
                        StatusText = "Downloading firmware from the server",
                        CancelMode = DialogCancelMode.ClientCloses,
                        ProgressMax = 1
                    };

                    dlg.Show();

                    // The firmware is written to the path named by the device's UpdateFile system
                    // property, on the device's own file system.
                    var updateFileDestination = new FileSystemPath(_deviceEndPoint.FileSystem, (string)_deviceEndPoint.SystemProperties[(PropertyID)PropertyIDPrivate.UpdateFile]);

                    updater.DownloadUpdateAsync(
                        updateFileDestination,
                        updateRevision,
                        progress =>
                    {
                        dlg.StatusText = "Copying new firmware to your JamMan device";
                        dlg.ProgressValue = progress;
                        // False is returned once the dialog is canceling, and that value is handed
                        // back to DownloadUpdateAsync.
                        return !dlg.Canceling;
                    },
                        (fileName) =>
                    {
                        dlg.Close();
                        // A null fileName only closes the dialog; the instructions and the
                        // shutdown follow only when a file name comes back.
                        if (fileName != null)
                        {
                            if (!string.IsNullOrEmpty(updateRevision.PostInstructions))
                            {
                                MessageBox.Show(updateRevision.PostInstructions, "Important", MessageBoxButton.OK);
                            }

                            MessageBox.Show("JamManager will now close. After closing, you must power-cycle your JamMan device to apply the update.", "Action Required", MessageBoxButton.OK);

                            DesktopIntegrationManager.Instance.HostEndPoint.ShutdownAsync();
                        }
                    },
                        (ex) =>
                    {
                        dlg.Close();
                        string friendlyMessage = ex.FormatExceptionMessage("The firmware update failed", "Would you like to reattempt the update?");

                        // The flag is cleared before offering a retry so that the recursive call
                        // is not stopped by the IsUpdating guard. The retry passes false because
                        // the check date was just recorded and would otherwise end it at once.
                        AppSettings.Instance.IsUpdating = false;

                        if (MessageBox.Show(friendlyMessage, "Update Failed", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            BeginFirmwareUpdateCheck(false);
                        }
                    }
                    );
                }
            },
            (ex) =>
            {
                // A failed check is also recorded, so the error message does not return for this
                // device until its next check date.
                AppSettings.Instance.SetUpdateChecked(_deviceEndPoint);

                string friendlyMessage = ex.FormatExceptionMessage("Update detection failed.", "Make sure your computer is connected to the internet and your proxy settings are valid.");

                MessageBox.Show(
                    friendlyMessage,
                    "Update Detection Failed",
                    MessageBoxButton.OK);
            });
        }

        void _deviceEndPoint_PropertyChanged(object sender, GreenglassPropertyChangedEventArgs e)
        {
            if (e.Property == (PropertyID)PropertyIDPrivate.MediaPresent)
            {
                // The value is cast to int, so the property is expected to carry an int here as it
                // does in BeginInitialize.
                if ((int)e.Value == MediaPresent)
                {
                    OnMediaPresented();
                }
                else
                {
                    OnMediaRemoved();
                }
            }
        }

        public bool Dirty
        {
            get
            {
                //Note: Fails to take into account the order of banks and patches (would be nice if a dev could be "dirty" if the user re-ordered banks)
                return PatchBankModels.Any(bank => bank.Dirty);
            }
        }

        public EndPoint DeviceEndPoint
        {
            get
            {
                return _deviceEndPoint;
            }
        }

        public string Caption
        {
            get
            {
                string familyName = DeviceInfo.GetName(DeviceEndPoint.FamilyID, DeviceEndPoint.ProductID);

                // When the instance keeps the family name, that name is shown once. Otherwise an
                // instance named "Left Rig" in family "F" shows as "Left Rig (F)".
                if (familyName == DeviceEndPoint.InstanceName)
                {
                    return familyName;
                }
                else
                {
                    return string.Format("{0} ({1})", DeviceEndPoint.InstanceName, familyName);
                }
            }
        }

        public string SmallImage
        {
            get
            {
                return DeviceInfo.GetImageSource(DeviceEndPoint.FamilyID, DeviceEndPoint.ProductID);
            }
        }

        public bool IsRenamable
        {
            get { return false; }
        }

        public string Name
        {
            get
            {
                return DeviceEndPoint.InstanceName;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public bool IsRenaming
        {
            get
            {
                return false;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public bool IsSelectable
        {
            get { return false; }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                // Change notifications go out only on a real transition, so repeated loads that
                // set true or false again stay silent.
                if (value != _isLoading)
                {
                    _isLoading = value;
                    OnPropertyChanged("IsLoading");
                }
            }
        }

        #endregion

        #region Internal Properties

        ObservableCollection<JamManBank> PatchBankModels
        {
            get
            {
                if (_patchBankModels == null)
                {
                    // The collection is created on first access and handed this node as its owner,
                    // with PatchBanks and Children both reaching it through this getter.
                    _patchBankModels = new OwnerCollection<JamManBank, JamManDeviceTreeNode>(this);
                }

                return _patchBankModels;
            }
        }

        public MirroringObservableCollection<JamManBankTreeNode, JamManBank> PatchBanks
        {
            get
            {
                if (_patchBankViewModels == null)
                {
                    // Reading PatchBanks also creates the model collection. Each bank added later,
                    // such as the SD bank, gets its own JamManBankTreeNode through this factory.
                    _patchBankViewModels = new MirroringObservableCollection<JamManBankTreeNode, JamManBank>(PatchBankModels, (bank) =>
                    {
                        return new JamManBankTreeNode(bank);
                    });
                }

                return _patchBankViewModels;
            }
        }


        #endregion

        #region Internal Methods

        void LoadBank(string name, string rootFolderPath, Action completionAction)
        {
            // IsLoading is a single flag, so when the internal and external loads overlap,
            // whichever ends first clears it.
            IsLoading = true;

            JamManBank.LoadAsync(name, new FileSystemPath(DeviceEndPoint.FileSystem, rootFolderPath), _library,
                /*Success*/
                (bank) =>
                    {
                        // The bank is added and subscribed before IsLoading is cleared and the
                        // completion callback runs.
                        OnJamManBankLoaded(bank);
                        IsLoading = false;

                        if(completionAction != null)
                        {
                            completionAction();
                        }
                    },
                /*Failure*/
                (ex) =>
                    {
                        IsLoading = false;
                        OnJamManBankLoadFailed(name, ex);

                        if (completionAction != null)
                        {
                            completionAction();
                        }
                    },
                (patchIndex, ex) =>
                    {
                        // The user's answer is returned to LoadAsync for each loop that fails;
                        // true means OK was chosen to keep loading the bank.
                        return OnJamManBankPatchLoadFailed(name, patchIndex, ex);
                    });
        }

        void OnJamManBankLoaded(JamManBank bank)
        {
            PatchBankModels.Add(bank);

            // The device forwards each bank's dirty change as its own DirtyStatusChanged, and
            // Dirty re-reads all banks when asked.
            bank.DirtyStatusChanged += new EventHandler(bank_DirtyStatusChanged);
        }

        void OnJamManBankLoadFailed(string bankName, Exception ex)
        {
            string friendlyMessage = ex.FormatExceptionMessage("The " + bankName + " memory bank could not be loaded.");

            MessageBox.Show(
                friendlyMessage,
                "Memory Bank Load Failed",
                MessageBoxButton.OK);
        }

        bool OnJamManBankPatchLoadFailed(string bankName, int patchIndex, Exception ex)
        {
            // patchIndex is zero-based but shown one-based, so index 0 is reported as "Loop 1".
            string friendlyMessage = ex.FormatExceptionMessage("Loop " + (patchIndex + 1) + " could not be loaded.",
                "Do you want to continue loading the " + bankName + " memory bank?");

            var result = MessageBox.Show(
                friendlyMessage,
                "Loop Load Failed",
                MessageBoxButton.OKCancel);

            return result == MessageBoxResult.OK;
        }

        void OnMediaPresented()
        {
            // The path is stored before the asynchronous folder query so that a removal arriving
            // later can still match the bank.
            _removableBankFolderPath = (string)_deviceEndPoint.SystemProperties[(PropertyID)PropertyIDPrivate.RemovableMemoryPath];

            // The UI dispatcher from Deployment.Current is passed along with the success and error
            // callbacks.
            DeviceEndPoint.FileSystem.GetFolderInfoAsync(_removableBankFolderPath, (folder) =>
                {
                    if (folder.Exists)
                    {
                        LoadBank(ExternalBankName, _removableBankFolderPath, null);
                    }
                    else
                    {
                        // A missing bank folder on the card is created first, and the external
                        // bank loads only after creation succeeds.
                        folder.Create((folder_) =>
                        {
                            LoadBank(ExternalBankName, _removableBankFolderPath, null);
                        }, true, (errMsg, message) =>
                            {
                                MessageBox.Show("Unable to create patches folder on External (SD Card)", "Bank Create Failure", MessageBoxButton.OK);
                            },
                        Deployment.Current.Dispatcher);
                    }
                },
                (errMsg) =>
                {
                    MessageBox.Show("Unable to read media External (SD Card)", "Bank Load Failure", MessageBoxButton.OK);
                },
                Deployment.Current.Dispatcher);
        }

        void OnMediaRemoved()
        {
            // If no bank has that folder path, for example when the external load failed, removal
            // does nothing.
            var removableBank = PatchBankModels.FirstOrDefault(b => b.FolderPath == _removableBankFolderPath);

            if (removableBank != null)
            {
                // Removing a newly built delegate works because delegates with the same target and
                // method are equal, so the earlier subscription is detached.
                removableBank.DirtyStatusChanged -= new EventHandler(bank_DirtyStatusChanged);
                PatchBankModels.Remove(removableBank);
            }
        }

        void bank_DirtyStatusChanged(object sender, EventArgs e)
        {
            OnDirtyStatusChanged();
        }

        protected void OnDirtyStatusChanged()
        {
            if (DirtyStatusChanged != null)
            {
                DirtyStatusChanged(this, EventArgs.Empty);
            }
        }

        #endregion

        #region IOwnable<DevicesRootTreeNode> Members

        /// <summary>
        /// The owner is stored only through this explicit interface member, and Parent returns the
        /// same node.
        /// </summary>
        DevicesRootTreeNode IOwnable<DevicesRootTreeNode>.Owner
        {
            get
            {
                return _ownerNode;
            }
            set
            {
                _ownerNode = value;
            }
        }

        #endregion

        #region HierarchyMemberBase Members

        protected override IEnumerable<IHierarchyMember> Children
        {
            get
            {
                // The children are the bank models themselves, not their JamManBankTreeNode
                // wrappers.
                foreach (var bank in PatchBankModels)
                {
                    yield return bank;
                }
            }
        }

        public override Guid ID
        {
            get
            {
                // The device's identity is the endpoint's InstanceID, so it cannot be assigned.
                return DeviceEndPoint.InstanceID;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override IHierarchyMember Parent
        {
            get
            {
                return _ownerNode;
            }
        }

        #endregion


        #region INotifyPropertyChanged Members

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
