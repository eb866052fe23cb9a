/*
 * Loads the local library asynchronously when the single instance is built, and falls back to a
 * backup copy or a new empty library when loading fails. Once loaded, it builds the tree nodes and
 * command actions and raises LibraryLoaded. After a view is attached, it serves as a foreground
 * command target: it supplies the copy, paste, delete and rename actions plus any actions of the
 * selected patch container's existing view model. It is also a hierarchy root whose children are
 * the library model and the devices node. JamLists are added to and removed from the library
 * model's collection directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// ViewModel for the LibraryView panel.
    /// </summary>
    public class LibraryViewModel : HierarchyMemberBase, IActivableCommandTarget
    {
        /// <summary>
        /// Fixed identity of the single instance; the ID setter rejects any change.
        /// </summary>
        private readonly static Guid _id = new Guid("3C53799E-C153-48B8-9DF9-2A31259A504F");
        /// <summary>
        /// Built on first use of the type; its constructor only starts the library load, so the
        /// library fields stay null until the success callback runs.
        /// </summary>
        private readonly static LibraryViewModel _instance = new LibraryViewModel();

        /// <summary>
        /// Set only inside the load success callback; Children, RemoveJamList and AddNewJamList
        /// rely on the load having completed.
        /// </summary>
        private LocalLibrary _localLibraryModel;
        private LocalLibraryTreeNode _localLibraryNode;
        private JamListsRootTreeNode _jamListsRootNode;
        private DevicesRootTreeNode _devicesRootNode;
        /// <summary>
        /// Assigned once through View; while null, SelectedNode returns null and no foreground
        /// registration has happened.
        /// </summary>
        private LibraryTreePanel _view;
        private ActionHistory _actionHistory;
        private CommandAction _newJamListAction;
        private CommandAction _deleteJamListAction;
        private CommandAction _copyJamListNodeAction;
        private CommandAction _pasteJamListNodeAction;
        private CommandAction _initiateRenameNodeAction;
        private CommandAction _renameNodeAction;

        #region Events

        /// <summary>
        /// Backing delegate for the explicit IActivableCommandTarget.Activated event, raised when
        /// the view gets focus.
        /// </summary>
        private event EventHandler _activated;

        public event EventHandler SelectedNodeChanged;

        public event EventHandler LibraryLoaded;

        #endregion Events

        #region Constructors

        /// <summary>
        /// Gets the single instance of this class.
        /// </summary>
        public static LibraryViewModel Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryViewModel"/> class.
        /// </summary>
        private LibraryViewModel()
        {
            // Both error handlers rethrow inside the asynchronous callback, so a failed load
            // surfaces wherever that callback runs rather than from this constructor.
            LoadLocalLibraryAsync(
                library =>
                {
                    _localLibraryModel = library;
                    // Init runs before LibraryLoaded is raised, so the tree nodes and actions
                    // exist when listeners respond.
                    this.Init();
                    // A library with schema version below 1 first gets its missing loop lengths
                    // filled in, and LibraryLoaded is raised only after that fixup completes.
                    if (library.FileSchemaVersion < 1)
                    {
                        _localLibraryModel.FixupMissingLoopLengthsAsync(
                            () => this.OnLibraryLoaded(),
                            ex => { throw ex; });
                    }
                    else
                    {
                        this.OnLibraryLoaded();
                    }
                },
                ex => { throw ex; });
        }

        /// <summary>
        /// Builds the three root tree nodes over the loaded model and one instance of each command
        /// action, then registers as a background target; foreground registration waits until View
        /// is set.
        /// </summary>
        private void Init()
        {
            _localLibraryNode = new LocalLibraryTreeNode(_localLibraryModel);
            _jamListsRootNode = new JamListsRootTreeNode(_localLibraryModel);
            _devicesRootNode = new DevicesRootTreeNode(this, _localLibraryModel);
            _newJamListAction = new NewJamListAction(this);
            _copyJamListNodeAction = new CopyJamListNodeAction(this);
            _pasteJamListNodeAction = new PasteJamListNodeAction(this);
            _deleteJamListAction = new DeleteJamListAction(this);
            _initiateRenameNodeAction = new InitiateRenameNodeAction(this);
            _renameNodeAction = new RenameNodeAction(this);

            CommandRouter.Instance.RegisterBackgroundTarget(this);
        }

        /// <summary>
        /// Raised once, after the load and any schema fixup; handlers attached later do not see it.
        /// </summary>
        protected virtual void OnLibraryLoaded()
        {
            if (this.LibraryLoaded != null)
            {
                this.LibraryLoaded.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion Constructors

        #region Loading/Saving

        /// <summary>
        /// Tries the primary file first and backs it up on success. If loading fails, it checks
        /// whether the file exists. A missing file yields a new empty library that is saved and
        /// then delivered. A present but unreadable file leads to a prompt to try the backup; if
        /// the backup also fails, a second prompt offers to create a new library.
        /// </summary>
        private void LoadLocalLibraryAsync(Action<LocalLibrary> successHandler, Action<Exception> errorHandler)
        {
            Valvavel.Device.JamMan.LocalLibrary.DeserializeAsync(
                AppSettings.Instance.LocalLibFilePath,
                this,
                library =>
                {
                    // The backup is copied only after a successful load, so it holds the last file
                    // that deserialized; a failed backup still delivers the library.
                    this.BackupLocalLibraryAsync(
                        () => { successHandler(library); },
                        ex =>
                        {
                            // Loading proceeds even if backup fails
                            successHandler(library);
                        });
                }, // End library load succeeded
                ex =>
                {
                    // Load primary library failed

                    // Casting to EndPoint to disambiguous method overload because of optional in place parameter
                    ((EndPoint)DesktopIntegrationManager.Instance.HostEndPoint).FileSystem.GetFileInfoAsync(
                        AppSettings.Instance.LocalLibFilePath,
                        file =>
                        {
                            if (file.Exists)  // File exists but failed to open
                            {
                                var msg = ex.FormatExceptionMessage(
                                    "The library database could not be opened. ",
                                    "Would you like to try to load a previous backup instead?");
                                var result = MessageBox.Show(msg, "Library Load Failed", MessageBoxButton.OKCancel);
                                // Cancel ends with an error and no library; OK tries the backup
                                // path.
                                if (result == MessageBoxResult.Cancel)
                                {
                                    errorHandler(new Exception("No library was loaded"));
                                }
                                else
                                {
                                    Valvavel.Device.JamMan.LocalLibrary.DeserializeAsync(
                                        AppSettings.Instance.LocalLibBackupFilePath,
                                        this,
                                        successHandler,
                                        ex_ =>  // 2nd level catch: Backup library file load failed
                                        {
                                            msg = ex_.FormatExceptionMessage(
                                                "The library database backup could not be opened. ",
                                                "Would you like to create a new libary database instead?");
                                            result = MessageBox.Show(msg, "Library Load Failed", MessageBoxButton.OKCancel);
                                            if (result == MessageBoxResult.OK)  // Create new library
                                            {
                                                // The new empty library is saved to the primary path
                                                // before delivery, so the next start loads it
                                                // instead of the file that failed.
                                                var library = new LocalLibrary();
                                                SaveLocalLibraryAsync(
                                                    library,
                                                    () => { successHandler(library); },
                                                    errorHandler);
                                            }
                                        });
                                }
                            }
                            else // File does not exist
                            {
                                var library = new LocalLibrary();
                                SaveLocalLibraryAsync(
                                    library,
                                    () => { successHandler(library); },
                                    errorHandler);
                            }
                        },
                        ex_ => // Invalid library path
                        {
                            errorHandler(ex_);
                        },
                        Deployment.Current.Dispatcher);
                });
        }

        /// <summary>
        /// Copies the primary library file to the backup path, both taken from AppSettings, and
        /// passes the UI dispatcher along with the callbacks.
        /// </summary>
        private void BackupLocalLibraryAsync(Action completedHandler, Action<Exception> failureHandler)
        {
            FileSystem fileSystem = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
            fileSystem.CopyFileAsync(
                AppSettings.Instance.LocalLibFilePath,
                AppSettings.Instance.LocalLibBackupFilePath,
                true,
                completedHandler,
                ex => { failureHandler(ex); },
                Deployment.Current.Dispatcher);
        }

        /// <summary>
        /// Saves the current library model, optionally behind a progress dialog that cannot be
        /// canceled and shows indeterminate progress. The dialog is closed on both success and
        /// failure before the caller's handler runs.
        /// </summary>
        public void SaveLocalLibraryAsync(bool showDialog, Action completedHandler, Action<Exception> failureHandler)
        {
            FileProgressDialog dlg = null;
            if (showDialog)
            {
                dlg = new FileProgressDialog();
                dlg.Title = "Saving Library";
                dlg.CancelMode = DialogCancelMode.Disallowed;
                dlg.StatusText = "Saving local library";
                dlg.Show();
                dlg.ProgressIsIndeterminate = true;
            }

            SaveLocalLibraryAsync(
            _localLibraryModel,
            () =>
            {
                if (dlg != null)
                {
                    dlg.Close();
                }

                completedHandler();
            },
            ex =>
            {
                if (dlg != null)
                {
                    dlg.Close();
                }

                failureHandler(ex);
            });
        }

        /// <summary>
        /// Static so it can save a library that is not yet the instance's model, as the load
        /// fallback does; the target is the primary library path on every call.
        /// </summary>
        public static void SaveLocalLibraryAsync(LocalLibrary libarary, Action completedHandler, Action<Exception> failureHandler)
        {
            libarary.SerializeAsync(
                AppSettings.Instance.LocalLibFilePath,
                completedHandler,
                ex => { failureHandler(ex); });
        }

        #endregion Loading/Saving

        #region Properties

        public LocalLibraryTreeNode LocalLibrary
        {
            get
            {
                return _localLibraryNode;
            }
        }

        public JamListsRootTreeNode JamListsRoot
        {
            get
            {
                return _jamListsRootNode;
            }
        }

        public DevicesRootTreeNode DevicesRoot
        {
            get
            {
                return _devicesRootNode;
            }
        }

        /// <summary>
        /// Gets or sets the LibraryTreePanel associated with this object.
        /// </summary>
        public LibraryTreePanel View
        {
            get
            {
                return _view;
            }

            // Accepts one non-null view for the life of the instance, and a second assignment
            // throws. It binds the view to this object and wires focus to Activated and selection
            // changes to SelectedNodeChanged. Only then does it register as a foreground command
            // target.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                if (_view != null)
                {
                    throw new InvalidOperationException();
                }

                _view = value;
                _view.DataContext = this;
                _view.GotFocus += (sender, args) =>
                {
                    this.OnViewActivated();
                };
                _view.SelectedItemChanged += (sender, args) =>
                {
                    this.OnSelectedNodeChanged();
                };

                CommandRouter.Instance.RegisterForegroundTarget(this);
            }
        }

        public ITreeNode SelectedNode
        {
            get
            {
                return (_view != null) ? _view.SelectedItem : null;
            }
        }

        /// <summary>
        /// Raises the Activated event.
        /// </summary>
        private void OnViewActivated()
        {
            if (_activated != null)
            {
                _activated(this, EventArgs.Empty);
            }
        }

        #endregion Properties

        #region IActivatableCommandTarget implementation

        /// <summary>
        /// Gets the list of CommandActions that are associated with this control and/or
        /// the CommandTarget it represents.
        /// </summary>
        public IEnumerable<ICommandAction> Actions
        {
            // Returns the IActivableCommandTarget set, so callers of this public property get the
            // copy, paste, delete and rename actions rather than the new-JamList action.
            get
            {
                return ((IActivableCommandTarget)this).Actions;
            }
        }

        public ActionHistory ActionHistory
        {
            get
            {
                // Created lazily on first access and kept for the life of the instance.
                if (_actionHistory == null)
                {
                    _actionHistory = new ActionHistory();
                }

                return _actionHistory;
            }
        }

        /// <summary>
        /// Gets the list of CommandActions that are associated with this control and/or
        /// the CommandTarget it represents.
        /// </summary>
        IEnumerable<ICommandAction> ICommandTarget.Actions
        {
            // Through plain ICommandTarget, only the new-JamList action is exposed.
            get
            {
                yield return _newJamListAction;
            }
        }

        /// <summary>
        /// Gets the list of CommandActions that are associated with this control and/or
        /// the CommandTarget it represents.
        /// </summary>
        IEnumerable<ICommandAction> IActivableCommandTarget.Actions
        {
            get
            {
                yield return _copyJamListNodeAction;
                yield return _pasteJamListNodeAction;
                yield return _deleteJamListAction;
                yield return _initiateRenameNodeAction;
                yield return _renameNodeAction;

                // The selected container's actions are added only if its view model already
                // exists. Passing false avoids creating one just to list actions, and a view model
                // that has been garbage-collected contributes none.
                var sn = this.SelectedNode as IPatchContainerTreeNode;
                if (sn != null)
                {
                    var pv = sn.GetPatchListViewModel(false);
                    if (pv != null)
                    {
                        foreach (var action in pv.NodeCommonActions)
                        {
                            yield return action;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when the CommandTarget presentation is laid out, or when the
        /// CommandTarget gets input focus in any other way. Not called for
        /// background targets.
        /// </summary>
        event EventHandler IActivableCommandTarget.Activated
        {
            // Forwards subscriptions to the private delegate that OnViewActivated raises.
            add
            {
                _activated += value;
            }

            remove
            {
                _activated -= value;
            }
        }

        #endregion IActivatableCommandTarget implementation

        /// <summary>
        /// Removes by position and returns that index; for example, removing the second of three
        /// lists returns 1, so a caller can reinsert it in the same place. A list not in the
        /// collection throws.
        /// </summary>
        public int RemoveJamList(JamList jamList)
        {
            int index = _localLibraryModel.JamLists.IndexOf(jamList);
            if (index < 0)
            {
                throw new InvalidOperationException("The JamList was not found in the collection");
            }

            _localLibraryModel.JamLists.RemoveAt(index);

            return index;
        }

        /// <summary>
        /// A null or empty name becomes "New JamList"; names are not checked for duplicates here,
        /// and the new list is appended at the end.
        /// </summary>
        public JamList AddNewJamList(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                name = "New JamList";
            }

            var newList = new JamList()
            {
                Name = name
            };

            _localLibraryModel.JamLists.Add(newList);
            return newList;
        }

        /// <summary>
        /// Runs the new-JamList action with a null parameter instead of calling AddNewJamList
        /// directly.
        /// </summary>
        public void AddNewJamListAsCommand()
        {
            _newJamListAction.Execute(null);
        }

        /// <summary>
        /// Unlike RemoveJamList, a list not in the collection is ignored here, because
        /// Collection.Remove simply returns false.
        /// </summary>
        public void RemoveJamListAsCommand(JamList jamList)
        {
            _localLibraryModel.JamLists.Remove(jamList);
        }

        private void OnSelectedNodeChanged()
        {
            if (this.SelectedNodeChanged != null)
            {
                this.SelectedNodeChanged.Invoke(this, EventArgs.Empty);
            }
        }

        #region IHierarchyMember members

        /// <summary>
        /// Gets the Guid (GUID) that identifies this object.
        /// </summary>
        public override Guid ID
        {
            get
            {
                return _id;
            }

            // The ID is fixed, so any assignment throws.
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the IHierarchyMember that owns this object, or null if this object has no owner.
        /// </summary>
        public override IHierarchyMember Parent
        {
            // With no parent, this object is a hierarchy root.
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the child members of this members.
        /// </summary>
        protected override IEnumerable<IHierarchyMember> Children
        {
            // Only the library model and the devices root node are children; the local library and
            // JamLists tree nodes are not part of this hierarchy. Both fields are set only once
            // the load has completed.
            get
            {
                yield return _localLibraryModel;
                yield return _devicesRootNode;
            }
        }

        #endregion IHierarchyMember members
    }
}
