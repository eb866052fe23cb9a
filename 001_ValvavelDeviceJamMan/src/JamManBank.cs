/*
 * Holds a JamMan bank of exactly 99 patch slots and keeps it in step with its patches, the local
 * library and its owning device node. The bank is built only through LoadAsync. LoadAsync reads
 * the bank folder and then loads each patch subfolder one after another, each callback starting
 * the next, before it hands the finished bank to the caller. Every patch that enters a slot is
 * hooked to the bank's dirty event, given the bank as owner and matched to a library patch by ID.
 * A patch that leaves its slot is unhooked, loses its owner and is disposed. The fixed-size
 * collections below block inserts once filled and block removals at all times, so slots change
 * only by replacement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
    public class JamManBank : HierarchyMemberBase, IPatchContainer, IOwnable<JamManDeviceTreeNode>
    {
        /// <summary>
        /// The number of slots every bank holds, used as the item count for the patch collection.
        /// </summary>
        public const int PatchCount = 99;

        #region Fields

        /// <summary>
        /// Made once per instance and never changed, because the ID setter throws.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        private string _name;
        private FileSystemPath _folderPath;
        private FixedSizeObservableCollection<Patch> _patches;
        private LocalLibrary _library;
        /// <summary>
        /// True only while LoadAsync is filling slots, so that the replacements made during loading
        /// are not marked dirty.
        /// </summary>
        private bool _loading;
        private JamManDeviceTreeNode _ownerNode;

        #endregion

        #region Events

        public event EventHandler DirtyStatusChanged;

        #endregion

        #region Constructors

        /// <summary>
        /// Private, so banks come into being only through LoadAsync. The folder path and library
        /// are not checked for null.
        /// </summary>
        private JamManBank(string name, FileSystemPath folderPath, LocalLibrary library)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            _name = name;
            _folderPath = folderPath;
            _library = library;
            // The factory is called with indexes 0 to 98 and fills every slot with an empty patch
            // that is already owned and hooked. This is needed because the change handler is
            // attached only after the collection is filled.
            _patches = new FixedSizeObservableCollection<Patch>(PatchCount, index =>
            {
                var patch = new JamManPatch();
                UpdateAddedPatch(patch, index);
                return patch;
            });

            // Attached after the initial fill so that the 99 starting patches are not wired a
            // second time. From here on, replacing a slot goes through _patches_CollectionChanged.
            _patches.CollectionChanged += new NotifyCollectionChangedEventHandler(_patches_CollectionChanged);
        }

        #endregion

        #region Public methods and properties

        public bool Dirty
        {
            get
            {
                // True as soon as any slot holds a dirty patch. It casts each slot, so every slot
                // must hold a JamManPatch.
                return Patches.Any(patch => ((JamManPatch)patch).Dirty);
            }
        }

        public void ClearDeepDirtyStatus()
        {
            foreach (JamManPatch patch in Patches)
                patch.ClearDeepDirtyStatus();

            // Raised once after all patches are cleared, not once for each patch.
            OnDirtyStatusChanged();
        }

        private JamManPhrase PhraseToJamManPhrase(Phrase sourcePhrase)
        {
            return new JamManPhrase()
            {
                OriginalAudioFileName = sourcePhrase.OriginalAudioFileName,
                BeatsPerMeasure = sourcePhrase.BeatsPerMeasure,
                ModifiedDate = sourcePhrase.ModifiedDate,
                Description = sourcePhrase.Description,
                IsPlaybackReversed = sourcePhrase.IsPlaybackReversed,
                Length = sourcePhrase.Length,
                NativeTempo = sourcePhrase.NativeTempo,
                RepeatMode = sourcePhrase.RepeatMode,
                ModifiedStatus = ModifiedStates.Unmodified
            };
        }

        /// <summary>
        /// Loads the bank on the dispatcher in a chain of callbacks. Only subfolders whose names
        /// start with "Patch" are loaded. When a patch fails to load, patchLoadFailureHandler gets
        /// its index and the exception: true skips that patch and carries on, false stops the load
        /// and calls failureHandler. successHandler is called only once every subfolder has been
        /// handled. patchLoadFailureHandler is not checked for null, but it is called on every
        /// patch failure.
        /// </summary>
        public static void LoadAsync(
            string name,
            FileSystemPath folderPath,
            LocalLibrary library,
            Action<JamManBank> successHandler,
            Action<Exception> failureHandler,
            Func<int, Exception, bool> patchLoadFailureHandler)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (successHandler == null)
                throw new ArgumentNullException("successHandler");
            if (failureHandler == null)
                throw new ArgumentNullException("failureHandler");

            folderPath.FileSystem.GetFolderContentsAsync(folderPath.Path,
                folderContents =>
                {
                    var bank = new JamManBank(name, folderPath, library);
                    // Set before any patch is loaded, so that the slot replacements below do not
                    // mark the bank dirty.
                    bank._loading = true;

                    var patchFolderNames = folderContents.SubfolderNames;
                    var patchFolderEnum = patchFolderNames.GetEnumerator();

                    Action loadPatchAction = null;
                    // Declared first and assigned afterwards so that the lambda can call itself
                    // from the async callbacks. Each call moves the enumerator forward by exactly
                    // one folder.
                    loadPatchAction = new Action(() =>
                    {
                        if (patchFolderEnum.MoveNext())
                        {
                            string patchFolderName = (string)patchFolderEnum.Current;
                            if (patchFolderName.StartsWith("Patch"))
                            {
                                FileSystemPath patchFolderPath = folderPath.AppendPath(patchFolderName + folderPath.FileSystem.DirectorySeparator);
                                JamManPatch.LoadPatchAsync(patchFolderPath,
                                    (patch, index) =>
                                    {
                                        try
                                        {
                                            // The index reported by the patch loader, not the
                                            // position in the folder listing, picks the slot.
                                            // Storing the patch fires a Replace that disposes the
                                            // empty patch and wires up the loaded one.
                                            bank.Patches[index] = patch;

                                            // A patch that is new and has no name gets its default
                                            // location name before its dirty flags are cleared, so
                                            // that naming it does not leave it dirty.
                                            if (patch.ShallowModifiedStatus == ModifiedStates.New && String.IsNullOrEmpty(patch.Name))
                                                patch.SetDefaultLocationName();

                                            patch.ClearDeepDirtyStatus();
                                            loadPatchAction();
                                        }
                                        catch (Exception ex)
                                        {
                                            if (patchLoadFailureHandler(index, ex))
                                                loadPatchAction();
                                            else
                                                failureHandler(ex);
                                        }
                                    },
                                    (index, ex) =>
                                    {
                                        if (patchLoadFailureHandler(index, ex))
                                        {
                                            loadPatchAction();
                                        }
                                        else
                                            failureHandler(ex);
                                    });
                            }
                            else
                            {
                                // Folders that are not patch folders are skipped without a
                                // callback, so the chain goes straight on to the next folder.
                                loadPatchAction();
                            }
                        }
                        else
                        {
                            // Cleared before the caller gets the bank, so later replacements count
                            // as edits again.
                            bank._loading = false;
                            successHandler(bank);
                        }
                    });
                    loadPatchAction();
                },
                ex => failureHandler(ex),
                Deployment.Current.Dispatcher);
        }

        #region IPatchContainer Members

        public ObservableCollection<Patch> Patches
        {
            get { return _patches; }
        }

        public bool IsFixedSize
        {
            get { return true; }
        }

        public string Name
        {
            get { return _name; }
        }

        public FileSystem FileSystem
        {
            get { return _folderPath.FileSystem; }
        }

        public string FolderPath
        {
            get { return _folderPath.Path; }
        }

        public AudioFormat NativeAudioFormat
        {
            get { return Owner.NativeAudioFormat; }
        }

        /// <summary>
        /// Any source is accepted.
        /// </summary>
        public bool CanCopyPatchesFrom(IPatchContainer source)
        {
            return true;
        }

        /// <summary>
        /// Copies source patches into slots 0 to 98 in order, one at a time, each copy starting the
        /// next when it finishes. i is moved forward before the async copy, so when a copy fails,
        /// slot i - 1 is the one being copied. That slot is refilled with a fresh empty patch
        /// before failureHandler runs. When progressCallback returns false, the copy stops and
        /// successHandler is still called.
        /// </summary>
        public void CopyPatchesFromAsync(IPatchContainer source, Action successHandler, Action<Exception> failureHandler, Func<string, double, bool> progressCallback)
        {
            System.Action copyAction = null;
            int i = 0;
            Action<Exception> localFailureHandler = ex =>
            {
                Patches[i - 1] = CreatePatch();
                failureHandler(ex);
            };
            var totalLength = source.Patches.Sum(p => p.ProgressLength);
            long progress = 0;
            copyAction = delegate
            {
                if (i < Patches.Count)
                {
                    var sourcePatch = source.Patches[i];
                    string progressName = String.IsNullOrEmpty(sourcePatch.Name) ? "empty loop" : sourcePatch.Name.Quoted();

                    // The fraction reported is the share finished before this patch. For example,
                    // with source lengths 10 and 20 the total is 30, so the calls report 0 and
                    // then 10/30 ≈ 0.33.
                    var shouldContinue = progressCallback(progressName, (double)progress / totalLength);
                    if (!shouldContinue)
                    {
                        successHandler();
                        return;
                    }

                    progress += sourcePatch.ProgressLength;
                    // The bank keeps its own patch object in the slot and copies the content into
                    // it in place, so the wiring and ownership of the slot do not change.
                    var patch = this.Patches[i];
                    i++;
                    patch.IntegrateFromAsync(
                        sourcePatch,
                        IntegrationAction.CopyAll,
                        () => copyAction(),
                        localFailureHandler);
                }
                else
                {
                    successHandler();
                }
            };
            copyAction();
        }

        /// <summary>
        /// Returned unchanged, so names are not made unique within a bank.
        /// </summary>
        public virtual string GetDuplicatedPatchName(string proposedName)
        {
            return proposedName;
        }

        public Patch CreatePatch()
        {
            return new JamManPatch();
        }

        public FileSystemPath GetCurrentPhraseAudioFilePath(Phrase phrase)
        {
            return phrase.AudioFilePath;
        }

        public long MemoryCapacity
        {
            get
            {
                return 100;
            }
        }

        public long MemoryRemaining
        {
            get
            {
                return 20;
            }
        }

        #endregion

        protected void OnDirtyStatusChanged()
        {
            if (DirtyStatusChanged != null)
                DirtyStatusChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Passes on the dirty change of any owned patch as a change of the bank.
        /// </summary>
        private void patch_DirtyStatusChanged(object sender, EventArgs e)
        {
            this.OnDirtyStatusChanged();
        }

        /// <summary>
        /// Links every bank patch whose ID matches a library patch to that library patch. When IDs
        /// are duplicated, every match gets the same clone.
        /// </summary>
        private void CorrelateBankPatchesWithLibrary(JamManBank bank)
        {
            foreach (Patch libPatch in _library.Patches)
            {
                var bankPatches = bank.Patches.Where(p => p.ID == libPatch.ID);
                foreach (JamManPatch bankPatch in bankPatches)
                    bankPatch.LibraryClone = libPatch;
            }
        }

        /// <summary>
        /// Links the patch to the first library patch with the same ID when one exists. The patch's
        /// status against its clone is then refreshed whether or not a match was found.
        /// </summary>
        private void CorrelatePatchWithLibrary(JamManPatch patch)
        {
            var libPatch = this._library.Patches.FirstOrDefault(p => p.ID == patch.ID);
            if (libPatch != null)
                patch.LibraryClone = libPatch;

            patch.UpdateStatusRelativeToLibraryClone();
        }

        /// <summary>
        /// Called for every patch that enters a slot, both at construction and on replacement.
        /// Library matching runs only for patches that are modified in some way, so untouched empty
        /// patches skip the library search.
        /// </summary>
        private void UpdateAddedPatch(JamManPatch patch, int index)
        {
            patch.DirtyStatusChanged += new EventHandler(patch_DirtyStatusChanged);
            ((IOwnable<IPatchContainer>)patch).Owner = this;

            if (patch.DeepModifiedStatus != ModifiedStates.Unmodified)
                CorrelatePatchWithLibrary(patch);
        }

        /// <summary>
        /// Undoes the wiring from UpdateAddedPatch and then disposes the patch, so a patch that has
        /// been replaced out of a slot must not be used again.
        /// </summary>
        private void UpdateRemovedPatch(JamManPatch patch)
        {
            patch.DirtyStatusChanged -= new EventHandler(patch_DirtyStatusChanged);
            ((IOwnable<IPatchContainer>)patch).Owner = null;
            patch.Dispose();
        }

        /// <summary>
        /// Old items are handled before new items, so the outgoing patch is unhooked before its
        /// replacement is hooked. A replacement made outside LoadAsync marks the new patch dirty,
        /// which in turn raises DirtyStatusChanged on the bank.
        /// </summary>
        private void _patches_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (JamManPatch patch in e.OldItems)
                UpdateRemovedPatch(patch);

            // The new items' index runs from the starting index of the change and is passed to
            // UpdateAddedPatch for each item.
            int index = e.NewStartingIndex;
            foreach (JamManPatch patch in e.NewItems)
            {
                UpdateAddedPatch(patch, index++);

                if (e.Action == NotifyCollectionChangedAction.Replace && !_loading)
                    patch.SetDirty(true, true);
            }
        }

        #endregion

        #region Implementation of IHierarchyMember

        /// <summary>
        /// True only when the owner's endpoint has family ID 93 and a product ID other than 0x02.
        /// Owner must be set before either property is read.
        /// </summary>
        public bool SupportsStopModes { get { return this.Owner.DeviceEndPoint.FamilyID == 93 && this.Owner.DeviceEndPoint.ProductID != 0x02;} }
        public bool SupportsReversePlayback { get { return this.Owner.DeviceEndPoint.FamilyID == 93 && this.Owner.DeviceEndPoint.ProductID != 0x02;} }

        public JamManDeviceTreeNode Owner { get { return _ownerNode; } set { _ownerNode = value; } }

        public override Guid ID
        {
            get { return _id; }
            // The bank's identity is fixed for its lifetime, so any attempt to set it throws.
            set{ throw new NotSupportedException(); }
        }

        public override IHierarchyMember Parent { get { return _ownerNode; } }

        protected override IEnumerable<IHierarchyMember> Children
        {
            // Yields the current slots lazily, so a slot replaced during enumeration may or may
            // not be seen.
            get { foreach (var item in Patches) yield return item; }
        }

        #endregion
    }

    /// <summary>
    /// Size is fixed once construction or deserialization has finished. After that, inserts throw,
    /// while removal and clearing always throw. Replacing an item by index is still allowed. The
    /// items are held without being owned.
    /// </summary>
    [CollectionDataContract(IsReference = true)]
    public class FixedSizeObservableCollection<T> : ObservableCollection<T>, System.Collections.IList
    {
        /// <summary>
        /// False while the constructor or deserialization adds items, so InsertItem lets them
        /// through. Once it is true, every insert throws.
        /// </summary>
        private bool _initialized;

        public FixedSizeObservableCollection()
        { }

        public FixedSizeObservableCollection(int count, Func<int, T> itemFactory)
        {
            if (itemFactory == null)
                throw new ArgumentNullException("itemFactory");

            // The factory gets each slot index in turn. For example, a count of 3 calls it with 0,
            // 1 and 2.
            for (int i = 0; i < count; i++)
                this.Add(itemFactory(i));

            _initialized = true;
        }

        /// <summary>
        /// Marks the collection complete after deserialization, so that items restored during
        /// loading are allowed in but later inserts are refused.
        /// </summary>
        internal void OnDeserialized(StreamingContext context)
        {
            _initialized = true;
        }

        protected override void InsertItem(int index, T item)
        {
            if (_initialized)
                throw new InvalidOperationException("Items cannot be added or removed from the collection");

            base.InsertItem(index, item);
        }

        protected override void ClearItems()
        {
            // Throws even before initialization, so clearing is never allowed.
            throw new InvalidOperationException("Items cannot be added or removed from the collection");
        }

        protected override void RemoveItem(int index)
        {
            throw new InvalidOperationException("Items cannot be added or removed from the collection");
        }

        /// <summary>
        /// Reports a fixed size to callers that use the non-generic IList interface.
        /// </summary>
        bool System.Collections.IList.IsFixedSize
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Follows the same fill-once rules as FixedSizeObservableCollection, except that it is built
    /// on OwnerCollection and passes the owner to it.
    /// </summary>
    [CollectionDataContract(IsReference = true)]
    public class FixedSizeObservableOwnerCollection<TItem, TOwner> : OwnerCollection<TItem, TOwner>, System.Collections.IList
        where TItem : IOwnable<TOwner>
        where TOwner : class
    {
        private bool _initialized;

        public FixedSizeObservableOwnerCollection()
        { }

        public FixedSizeObservableOwnerCollection(TOwner owner)
            : base(owner)
        { }

        /// <summary>
        /// Calls the factory with the indexes 0 to count - 1 and adds each item through the base
        /// collection while _initialized is still false.
        /// </summary>
        public FixedSizeObservableOwnerCollection(TOwner owner, int count, Func<int, TItem> itemFactory)
            : base(owner)
        {
            if (itemFactory == null)
                throw new ArgumentNullException("itemFactory");

            for (int i = 0; i < count; i++)
                this.Add(itemFactory(i));

            _initialized = true;
        }

        internal void OnDeserialized(StreamingContext context)
        {
            _initialized = true;
        }

        /// <summary>
        /// Inserts are allowed only while the collection is being filled or deserialized.
        /// </summary>
        protected override void InsertItem(int index, TItem item)
        {
            if (_initialized)
                throw new InvalidOperationException("Items cannot be added or removed from the collection");

            base.InsertItem(index, item);
        }

        protected override void ClearItems()
        {
            throw new InvalidOperationException("Items cannot be added or removed from the collection");
        }

        protected override void RemoveItem(int index)
        {
            throw new InvalidOperationException("Items cannot be added or removed from the collection");
        }

        bool System.Collections.IList.IsFixedSize
        {
            get { return true; }
        }
    }
}
