/*
 * Wraps a JamList as a renamable, selectable tree node. Its name serves as both Caption and Name,
 * and renaming raises change notifications for both. It creates a JamListViewModel only when asked
 * and holds it weakly. It can fill the list's slots from another JamList.
 */
using System;
using System.ComponentModel;

using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Tree node for a set list. CopyFromListAsync puts the source list's loops into this node's
    /// own model, slot by slot; the model itself is never replaced.
    /// </summary>
    public class JamListTreeNode : IPatchContainerTreeNode, INotifyPropertyChanged
    {
        #region Constructors
        public JamListTreeNode(JamList model)
        {
            // The exception carries no parameter name, so callers only learn that the model was
            // null.
            if (model == null)
                throw new ArgumentNullException();

            _model = model;
        }
        #endregion

        #region Fields

        JamList _model;

        /// <summary>
        /// A weak reference lets the view model be collected once no caller holds it;
        /// GetPatchListViewModel then builds a fresh one on demand.
        /// </summary>
        WeakReference _jamListViewModelRef;

        bool isRenaming;

        #endregion

        #region Public Methods

        public PatchContainerViewModel GetPatchListViewModel(bool createIfNecessary)
        {
            // Locking on the node keeps two threads from each creating and storing their own view
            // model when the reference is missing or dead.
            lock (this)
            {
                if (_jamListViewModelRef == null || !_jamListViewModelRef.IsAlive)
                {
                    if (createIfNecessary)
                    {
                        var viewModel = new JamListViewModel(_model);
                        _jamListViewModelRef = new WeakReference(viewModel);
                        // The local variable is returned, not the weak reference's Target, so the
                        // caller always receives the new instance while it is still strongly
                        // referenced.
                        return viewModel;
                    }
                }

                // With createIfNecessary false, this yields null when no view model was ever made
                // or the old one was collected, since Target is null after collection.
                return _jamListViewModelRef == null ? null : (PatchContainerViewModel)_jamListViewModelRef.Target;
            }
        }

        public JamList ModelAsJamList
        {
            get
            {
                return _model;
            }
        }

        public IPatchContainer Model
        {
            get
            {
                return _model;
            }
        }

        /// <summary>
        /// Non-JamList sources and copying a list onto itself are rejected. Otherwise each slot
        /// takes the source's loop in the same slot (the same library loop, not a copy).
        /// </summary>
        public void CopyFromListAsync(IPatchContainer sourceList, Action successHandler, Action<Exception> failureHandler)
        {
            if (!(sourceList is JamList))
            {
                throw new InvalidOperationException("Only JamLists can be copied to other JamLists");
            }
            else if (sourceList == Model)
            {
                throw new ArgumentException("Source and destination cannot be the same");
            }

            // The loop runs over the source's slot count and assigns each destination slot at the
            // same index.
            for (int i = 0; i < sourceList.Patches.Count; i++)
            {
                _model.Patches[i] = sourceList.Patches[i];
            }
            // Everything runs synchronously before successHandler is called; failureHandler is not
            // used here, so rejections reach the caller as thrown exceptions.
            successHandler();
        }

        public string Caption
        {
            get
            {
                return _model.Name;
            }
        }

        public string SmallImage
        {
            get
            {
                return "/Graphics/Small/Jamlist.png";
            }
        }

        public bool IsRenamable
        {
            get { return true; }
        }

        public string Name
        {
            get
            {
                return _model.Name;
            }
            set
            {
                _model.Name = value;
                // Caption is read from the same model name, so both properties are announced.
                OnPropertyChanged("Caption");
                OnPropertyChanged("Name");
            }
        }

        public bool IsRenaming
        {
            get
            {
                return isRenaming;
            }
            set
            {
                isRenaming = value;
                OnPropertyChanged("IsRenaming");
            }
        }

        public bool IsSelectable
        {
            get { return true; }
        }

        public bool IsLoading
        {
            get
            {
                return false;
            }
            set
            {
                // Loading is never reported for a set list, so the getter is fixed at false and
                // writes are refused.
                throw new NotSupportedException();
            }
        }
        #endregion


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
