using System;
using System.ComponentModel;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Represents a JamManBank instance in a way that is suitable for displaying in a TreeView.
    /// </summary>
    public class JamManBankTreeNode : IPatchContainerTreeNode
    {
        private JamManBank _patchBank;
        /// <summary>
        /// Weak so the view model can be collected when no view holds it; a new one is built on
        /// demand.
        /// </summary>
        private WeakReference _patchBankViewModelRef;

        /// <summary>
        /// Initializes a new instance of the <see cref="JamManBankTreeNode"/> type.
        /// </summary>
        /// <param name="patchBank">The source type.</param>
        public JamManBankTreeNode(JamManBank patchBank)
        {
            if (patchBank == null)
            {
                throw new ArgumentNullException("patchBank");
            }

            _patchBank = patchBank;
        }

        /// <summary>
        /// Gets or creates a view model that is bound to the Patches collection of the IPatchContainer object
        /// represented by this node.
        /// </summary>
        /// <param name="createIfNecessary"><c>true</c> to instantiate a new view model if one doesn't already exist.</param>
        /// <returns>A view model that is bound to the IPatchContainer source, if available; <c>null</c> if no view model was created
        /// because the source model doesn't exist, or the caller passed <c>false</c> for <paramref name="createIfNecessary"/>.</returns>
        public PatchContainerViewModel GetPatchListViewModel(bool createIfNecessary)
        {
            // Locking on this guards the check-and-create, so two callers cannot build separate
            // view models.
            lock (this)
            {
                if (_patchBankViewModelRef == null || !_patchBankViewModelRef.IsAlive)
                {
                    if (createIfNecessary)
                    {
                        var viewModel = new PatchContainerViewModel(_patchBank);
                        _patchBankViewModelRef = new WeakReference(viewModel);
                        return viewModel;
                    }
                }

                // Read Target once into a local before returning: it can become null after IsAlive
                // was checked, and with false the result may be null.
                return (_patchBankViewModelRef != null) ? (PatchContainerViewModel)_patchBankViewModelRef.Target : null;
            }
        }

        /// <summary>
        /// Gets the model object represented by the tree node.
        /// </summary>
        public IPatchContainer Model
        {
            get
            {
                return _patchBank as IPatchContainer;
            }
        }

        /// <summary>
        /// Copies all the patches from the specified IPatchContainer model into the IPatchContainer model
        /// represented by this node.
        /// </summary>
        /// <param name="sourceModel">The source IPatchContainer model.</param>
        /// <param name="successHandler">Callback to be invoked if the copy completes without error.</param>
        /// <param name="failureHandler">Callback to be invoked if the copy completes with errors.</param>
        public void CopyFromListAsync(IPatchContainer sourceModel, Action successHandler, Action<Exception> failureHandler)
        {
            // Only JamLists can be copied into a bank, and a bank cannot be copied onto itself;
            // both checks throw before any dialog appears.
            if ((sourceModel as JamList) == null)
            {
                throw new InvalidOperationException("Only JamLists can be copied to a device memory bank");
            }

            if (sourceModel == Model)
            {
                throw new ArgumentException("Source and destination cannot be the same");
            }

            var dlg = new FileProgressDialog();
            // Progress is a fraction, where 1.0 means done, so percentComplete is expected to be
            // in 0..1, for example 0.25 for a quarter done.
            dlg.ProgressMax = 1.0;
            dlg.Show();
            Model.CopyPatchesFromAsync(
                sourceModel,
                () =>
                {
                    dlg.Close();
                    successHandler();
                },
                ex =>
                {
                    dlg.Close();
                    failureHandler(ex);
                },
                (patchName, percentComplete) =>
                {
                    dlg.StatusText = "Copying " + patchName;
                    dlg.ProgressValue = percentComplete;
                    // Returning false asks the copy to stop; the container checks this only at
                    // points where stopping leaves files and device in a valid state.
                    return (dlg.Canceling) ? false : true;
                });
        }

        #region ITreeNode members

        public string Caption
        {
            get
            {
                return this.Name;
            }
        }

        public string SmallImage
        {
            get
            {
                // The same icon is used for every bank, whatever its state.
                return "/Graphics/Small/Media.png";
            }
        }

        public bool IsRenamable
        {
            get
            {
                return false;
            }
        }

        public string Name
        {
            get
            {
                return _patchBank.Name;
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
            get
            {
                return true;
            }
        }

        public bool IsLoading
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

        #endregion ITreeNode

        #region INotifyPropertyChanged members

        /// <summary>
        /// Add and remove do nothing because none of this node's properties change after
        /// construction, so there is nothing to notify.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
            }

            remove
            {
            }
        }

        #endregion INotifyPropertyChanged members

        /// <summary>
        /// Gets the underlying source object.
        /// </summary>
        public JamManBank ModelAsJamManBank
        {
            get
            {
                // The constructor only accepts a JamManBank, so this cast cannot fail.
                return (JamManBank)this.Model;
            }
        }

        /// <summary>
        /// This method has no body, so it never calls successHandler or failureHandler.
        /// </summary>
        public void ConvertPhraseAudioFormatAsync(
            string sourceFileName,
            string targetFileName,
            Action successHandler,
            Action<Exception> failureHandler)
        {
        }
    }
}
