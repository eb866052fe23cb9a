/*
 * Maps a device patch (name, rhythm type, stop mode, ID and metadata) to and from a namespaced XML
 * settings file in a numbered folder under its owning bank, and tracks two separate kinds of
 * state: a dirty flag that drives automatic saving and a modified-status bit set compared against
 * a library clone. A property change that causes dirtiness reaches SetDirty through
 * OnPropertyChanged, and SetDirty starts a chain of asynchronous saves that repeats while the flag
 * stays set. Loading reads patch.xml, parses it with LoadFromDevice, then loads each phrase
 * subfolder one after another. The shared _lockoutSave flag suppresses those saves during
 * renaming, integration and the end of each save round. Deep statuses combine the patch's own bits
 * with every phrase's.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;
using GreenglassFileMode = Valvavel.WebApp.Framework.Greenglass.FileMode;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Serialized by reference, with JamManPhrase registered as a known type so that phrase lists
    /// round-trip through the data contract serializer. The container reached through IOwnable
    /// fixes the folder index and supplies the file system.
    /// </summary>
    [KnownType(typeof(JamManPhrase))]
    [DataContract(IsReference = true)]
    public class JamManPatch : Patch, IOwnable<IPatchContainer>
    {
        #region Constructors

        public JamManPatch()
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Names the patch DefaultNewPatchName plus its one-based position in the owner's list. For
        /// example, the patch at list index 2 gets the suffix "3". Owner must be set. A patch that
        /// was clean before the rename is made clean again afterwards, so the rename alone never
        /// leaves it marked for saving.
        /// </summary>
        public void SetDefaultLocationName()
        {
            try
            {
                // Set before Name is assigned, because the resulting property change calls
                // SetDirty(true), which would otherwise start an asynchronous save.
                _lockoutSave = true;

                // Captured before the rename, because the rename sets the flag.
                bool dirty = Dirty;

                // IndexOf returns -1 for a patch not in the list, which gives the suffix "0".
                Name = DefaultNewPatchName +
                    (Owner.Patches.IndexOf(this) + 1).ToString();

                if (!dirty)
                    this.SetDirty(false, false);
            }
            finally
            {
                // The finally block re-enables saving even when Owner is null and the rename
                // throws.
                _lockoutSave = false;
            }
        }

        /// <summary>
        /// The library copy this patch is compared against. The setter moves the Disposing and
        /// Changed subscriptions from the old clone to the new one, so only the current clone
        /// drives status updates. Assigning null detaches the old clone.
        /// </summary>
        public Patch LibraryClone
        {
            get
            {
                return _libraryClone;
            }

            set
            {
                if (_libraryClone != null)
                {
                    // Removing with a freshly built delegate works because delegate equality
                    // compares the target and the method.
                    _libraryClone.Disposing -= new EventHandler(_libraryClone_Disposing);
                    _libraryClone.Changed -= new EventHandler(_libraryClone_Changed);
                }
                
                _libraryClone = value;

                if (value != null)
                {
                    // Disposal of the clone clears this reference. Any change to the clone
                    // re-evaluates this patch's modified status.
                    value.Disposing += new EventHandler(_libraryClone_Disposing);
                    value.Changed += new EventHandler(_libraryClone_Changed);
                }
            }
        }

        /// <summary>
        /// Pairs the current library clone, which may be null, with this patch.
        /// </summary>
        public PatchCorrelation CreateLibraryPatchCorrelation()
        {
            return new PatchCorrelation(LibraryClone, this);
        }

        /// <summary>
        /// Acts only while the New bit is set in the deep status. With a clone, only the SyncActive
        /// bits are kept and Modified is added if the settings differ. If nothing differs and no
        /// SyncActive bit remains, the status becomes Unmodified. If nothing differs but a
        /// SyncActive bit remains, the status is left unchanged. Without a clone, the patch and
        /// every phrase are reset to New.
        /// </summary>
        public void UpdateStatusRelativeToLibraryClone()
        {
            ModifiedStates status = this.DeepModifiedStatus;

            if ((status & ModifiedStates.New) != 0)
            {
                if (LibraryClone != null)
                {
                    // Masks out everything except the SyncActive bits, so a status of New plus
                    // SyncActive becomes just SyncActive before Modified is added.
                    ModifiedStates status__ = status & ModifiedStates.SyncActive;

                    // The same pairing CreateLibraryPatchCorrelation builds, used here only for
                    // its list of settings differences.
                    PatchCorrelation corr = new PatchCorrelation(LibraryClone, this);

                    if (corr.SettingsDifferences.Any())
                    {
                        status__ |= ModifiedStates.Modified;

                        // Applies the same status to each phrase first and then to the patch
                        // itself.
                        SetDeepModifiedStatus(status__);
                    }
                    else if (status__ == 0)
                    {
                        SetDeepModifiedStatus(ModifiedStates.Unmodified);
                    }                 
                }
                else
                {
                    SetDeepModifiedStatus(ModifiedStates.New);
                }
            }

            // Always signal here, because LastSyncDate could have changed
            OnPropertyChanged("LastSyncDate", false);
        }

        /// <summary>
        /// Any change to the clone can change whether this patch still differs from it, so the
        /// comparison is rerun.
        /// </summary>
        private void _libraryClone_Changed(object sender, EventArgs e)
        {
            UpdateStatusRelativeToLibraryClone();
        }

        /// <summary>
        /// Clearing through the property also unsubscribes from the clone that is being disposed.
        /// </summary>
        private void _libraryClone_Disposing(object sender, EventArgs e)
        {
            LibraryClone = null;
        }

        /// <summary>
        /// After the base stores the ID, a patch still in the DefaultEmpty state that now has a
        /// real ID is promoted to Unmodified. LoadFromDevice sets New before calling this, so its
        /// patches are not promoted.
        /// </summary>
        public override void SetID(Guid id)
        {
            base.SetID(id);

            if (ShallowModifiedStatus == ModifiedStates.DefaultEmpty && id != Guid.Empty)
                ShallowModifiedStatus = ModifiedStates.Unmodified;
        }

        /// <summary>
        /// Recursively clears the "dirty" status of the patch and its phrases
        /// </summary>
        public void ClearDeepDirtyStatus()
        {
            // Does nothing when the patch flag is already clear, even if some phrases are still
            // dirty, and then raises no event.
            if (_dirty)
            {
                _dirty = false;

                foreach (JamManPhrase phrase in Phrases)
                {
                    phrase.ClearDirtyStatus();
                }

                // Raised once, after every phrase has been cleared.
                OnDirtyStatusChanged();
            }
        }

        /// <summary>
        /// Read-only. The flag changes only through SetDirty, ClearDeepDirtyStatus, deserialization
        /// and completed saves.
        /// </summary>
        public bool Dirty
        {
            get
            {
                return _dirty;
            }
        }

        /// <summary>
        /// Sets the patch flag, and each phrase's flag when includePhrases is true, under
        /// SyncObject. When marking dirty with saves not locked out, it then starts a save round
        /// whose completion callback checks the flag again and saves again if it is still set.
        /// Changes made while a write is in flight are therefore written too. DirtyStatusChanged is
        /// raised on every call, even when the value did not change.
        /// </summary>
        public void SetDirty(bool value, bool includePhrases)
        {
            lock (SyncObject)
            {
                if (value != _dirty)
                {
                    _dirty = value;
                }

                if (includePhrases)
                {
                    foreach (JamManPhrase phrase in Phrases)
                        phrase.Dirty = value;
                }
            }

            // Clearing the flag only records the new state. Only setting it can start a save.
            if (value && !_lockoutSave)
            {
                // It's not really kosher to do blocking file I/O on the UI thread...
                // but using asynchrony here could cause some other whole set of problems.
                
                Action saveAction = null;
                // Assigned after the declaration so the delegate can refer to itself and queue
                // another round.
                saveAction = delegate()
                {
                    Action callback = null;

                    // Without an owner there is no folder to write to, so the round ends and
                    // nothing is saved.
                    if (Owner != null)
                    {
                        // Decided once per round, before writing. A phrase dirtied later is picked
                        // up only by a following round, which runs only if the patch flag is still
                        // set.
                        bool savePhrasesToo = Phrases.Any(p => ((JamManPhrase)p).Dirty);

                        callback = delegate()
                        {
                            // We check the dirty flag here because we want to avoid an endless recursive save loop,
                            // and also because TrySaveSettingsAsync may find nothing to save due to
                            // the user deleting the patch from storage while we're still saving something
                            if (_dirty && !_lockoutSave)
                            {
                                saveAction();
                            }
                            else
                                return;
                        };

                        // Failures are swallowed by the empty handler. That ends the chain and
                        // leaves _dirty as it was.
                        this.TrySavePatchSettingsAsync(savePhrasesToo, callback, ex => { });
                    }
                };

                saveAction();
            }

            OnDirtyStatusChanged();
        }

        /// <summary>
        /// Builds the folder from the base name and a two-digit one-based position under the
        /// owner's folder. For example, list index 4 gives "Patch05". Because the folder depends on
        /// position, reordering patches changes the folder. Throws when there is no owner or the
        /// patch is not in its list.
        /// </summary>
        public override FileSystemPath FolderPath
        {
            get
            {
                if (Owner == null)
                    throw new InvalidOperationException("OwnerContainer has not been set");

                int index = Owner.Patches.IndexOf(this) + 1;

                if (index < 1)
                    throw new InvalidOperationException("The patch is not contained in the owner bank");

                // The "00" format pads to at least two digits, so position 7 gives "07" and
                // position 100 gives "100".
                string location =
                    String.Format("{0}{1:00}",
                        DeviceFolderBaseName,
                        index);

                string path =
                    Owner.FileSystem.CombinePaths(Owner.FolderPath, location);

                return new FileSystemPath(Owner.FileSystem, path);
            }
        }

        /// <summary>
        /// Points at patch.xml inside FolderPath, so it throws under the same conditions.
        /// </summary>
        public FileSystemPath SettingsFilePath
        {
            get
            {
                lock (SyncObject)
                {
                    return FolderPath.AppendPath(DeviceSettingsFileName);
                }
            }
        }

        public Guid AncestorID
        {
            get { return _ancestorID; }
            set
            {
                _ancestorID = value;
                OnPropertyChanged("AncestorID");
            }
        }

        /// <summary>
        /// Data-contract proxy for ShallowModifiedStatus. Deserializing runs the full setter,
        /// including its PhraseMask check and ID assignment.
        /// </summary>
        [DataMember]
        public ModifiedStates ShallowModifiedStatusInternal
        {
            get { return ShallowModifiedStatus; }
            set { ShallowModifiedStatus = value; }
        }

        /// <summary>
        /// Holds only the patch's own status. The setter drops the library clone for DefaultEmpty,
        /// rejects phrase-level bits, gives the patch an ID once it has any non-empty status, and
        /// raises change notifications that do not mark it dirty.
        /// </summary>
        public override ModifiedStates ShallowModifiedStatus
        {
            get
            {
                return _selfModifiedStatus;
            }

            set
            {
                lock (SyncObject)
                {
                    // Runs even when the status is already DefaultEmpty.
                    if (value == ModifiedStates.DefaultEmpty)
                        this.LibraryClone = null;

                    // Throws before the stored status or the ID changes.
                    if ((value & ModifiedStates.PhraseMask) != 0)
                        throw new ArgumentException();

                    if (_selfModifiedStatus != value)
                    {
                        _selfModifiedStatus = value;

                        // Makes sure every patch with a non-empty status carries an ID.
                        if (value != ModifiedStates.DefaultEmpty && ID == Guid.Empty)
                            EnsureHasValidID();

                        OnPropertyChanged("ShallowModifiedStatus", false);
                        // Deep status is announced as well, because it includes the shallow bits.
                        OnPropertyChanged("DeepModifiedStatus", false);
                    }
                }
            }
        }

        /// <summary>
        /// The bitwise OR of the patch's own bits and every phrase's bits, so a phrase's Modified
        /// bit shows in the patch's deep status.
        /// </summary>
        public override ModifiedStates DeepModifiedStatus
        {
            get
            {
                ModifiedStates status = _selfModifiedStatus | PhrasesModifiedStatus;
                return status;
            }
        }

        /// <summary>
        /// Derived from the library clone and null without one. During deserialization the setter
        /// silently ignores assignments. Otherwise it throws.
        /// </summary>
        [IgnoreDataMember]
        public override DateTime? LastSyncDate
        {
            get
            {
                if (_libraryClone != null)
                    return _libraryClone.LastSyncDate;
                else
                    return null;
            }

            set
            {
                // LastSyncDate is computed automatically from a patch's library clone, whose
                // last modified date would presumably be the last sync
                if (!Deserializing)
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Starts from DefaultEmpty and ORs in each phrase's status, so an empty phrase list yields
        /// DefaultEmpty.
        /// </summary>
        ModifiedStates PhrasesModifiedStatus
        {
            get
            {
                ModifiedStates status = ModifiedStates.DefaultEmpty;

                foreach (IPhrase phrase in Phrases)
                    status |= phrase.ModifiedStatus;

                return status;
            }
        }

        /// <summary>
        /// Phrases are updated before the patch. If the patch setter throws, the phrases already
        /// hold the new status.
        /// </summary>
        public void SetDeepModifiedStatus(ModifiedStates status)
        {
            foreach (JamManPhrase phrase in Phrases)
            {
                phrase.ModifiedStatus = status;
            }

            this.ShallowModifiedStatus = status;
        }

        /// <summary>
        /// Runs after data-contract deserialization. It clears only the patch flag, leaves the
        /// phrases' flags alone and raises no event.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            // Remove "dirty" flag from the patch after its deserialized (for things like the
            // clipboard or up/down navigator buttons)
            _dirty = false;
        }

        /// <summary>
        /// Recursively clears the modified status of the patch and its phrases
        /// </summary>
        public void ClearDeepModifiedStatus()
        {
            // Holds the same lock SetDirty uses across both the phrase and patch updates.
            lock (SyncObject)
            {
                foreach (IPhrase phrase in Phrases)
                {
                    ((JamManPhrase)phrase).ModifiedStatus = ModifiedStates.Unmodified;
                }

                this.ShallowModifiedStatus = ModifiedStates.Unmodified;
            }
        }

        /// <summary>
        /// Loads a patch from a device system string.
        /// </summary>
        public static JamManPatch LoadFromDevice(string xmlData)
        {
            // Every literal "<>" is removed first, because it is not well-formed XML and
            // XDocument.Parse would reject it.
            string data = xmlData.Replace("<>", "");

            // Parse errors here propagate unwrapped, since they occur before the try block.
            XDocument doc = XDocument.Parse(data);
            XNamespace ns = DeviceXmlNamespace;

            JamManPatch patch = new JamManPatch();

            try
            {
                // Suppresses the SetDirty call in OnPropertyChanged, so the setters below do not
                // start saves.
                patch.Deserializing = true;

                XElement rootElement =
                    doc.Element(ns + "JamManPatch");

                // A missing root element or version attribute causes a NullReferenceException,
                // which the catch below wraps.
                int version =
                    Int32.Parse(
                        rootElement.Attribute("version").Value,
                        CultureInfo.InvariantCulture);

                // Only schema version 1 is accepted, the same constant that SaveForDevice writes.
                if (version != CurrentPatchSchemaVersion)
                    throw new Exception("The patch file contains an unsupported schema version");

                patch.Name =
                    rootElement.Element(ns + "PatchName").Value;

                // Enum names are matched case-sensitively.
                patch.RhythmType =
                    (RhythmType)Enum.Parse(
                        typeof(RhythmType),
                        rootElement.Element(ns + "RhythmType").Value,
                        false);

                // Some JamMan firmware versions/families don't utilize this feature
                var stopModeElement = rootElement.Element(ns + "StopMode");
                // When the element is absent, StopMode keeps its existing value.
                if (stopModeElement != null)
                {
                    patch.StopMode =
                        (StopMode)Enum.Parse(
                            typeof(StopMode),
                            stopModeElement.Value,
                            false);
                }

                // Set before SetID, so SetID's DefaultEmpty-to-Unmodified promotion does not apply
                // and the loaded patch reads as New.
                patch.ShallowModifiedStatus = ModifiedStates.New;

                // new Guid(string) throws on malformed text, and the catch wraps that error too.
                patch.SetID(
                    new Guid(rootElement.Element(ns + "ID").Value));

                // The Metadata element and each of its children are optional. Absent ones leave
                // the property unchanged.
                var metaDataElement = rootElement.Element(ns + "Metadata");

                if (metaDataElement != null)
                {
                    XElement descriptionElement =
                        metaDataElement.Element(ns + "Description");

                    if (descriptionElement != null)
                        patch.Description =
                            descriptionElement.Value;

                    XElement artistElement =
                        metaDataElement.Element(ns + "Artist");

                    if (artistElement != null)
                        patch.Artist =
                            artistElement.Value;

                    XElement genreElement =
                        metaDataElement.Element(ns + "Genre");

                    if (genreElement != null)
                        patch.Genre =
                            (Genre)Enum.Parse(
                                 typeof(Genre),
                                 genreElement.Value,
                                 false);

                    XElement ratingElement =
                        metaDataElement.Element(ns + "Rating");

                    // Invariant culture makes "3.5" parse the same way on every machine.
                    if (ratingElement != null)
                        patch.Rating =
                            Double.Parse(
                                ratingElement.Value,
                                CultureInfo.InvariantCulture);

                    XElement tagsElement =
                        metaDataElement.Element(ns + "Tags");

                    if (tagsElement != null)
                        patch.TagsAsString =
                            tagsElement.Value;
                }
            }
            catch (Exception ex)
            {
                // Every parsing failure inside the try surfaces as this single message, with the
                // cause as the inner exception.
                throw new Exception(
                    "The patch settings file is not formatted correctly",
                    ex);
            }
            finally
            {
                // Runs on both success and failure. On failure the partly built patch is discarded
                // because the exception propagates.
                patch.Deserializing = false;
                patch.ClearDeepDirtyStatus();
            }

            return patch;
        }

        /// <summary>
        /// Saves a patch to a device settings string.
        /// </summary>
        public string SaveForDevice()
        {
            // Requires Owner to be a JamManBank whose own owner exposes a device endpoint. The
            // device attribute is the device name with its spaces removed.
            XNamespace ns = DeviceXmlNamespace;

            JamManBank bank = (JamManBank)Owner;
            var ep = bank.Owner.DeviceEndPoint;
            string deviceName = DeviceInfo.GetName(ep.FamilyID, ep.ProductID);
            deviceName = deviceName.Replace(" ", "");

            XDocument doc = null;

            // Reads every field under one lock, so the document reflects a single consistent
            // state. StopMode is written only when the bank supports stop modes.
            lock (this.SyncObject)
            {
                doc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement(ns + "JamManPatch",
                        new XAttribute("device", deviceName),
                        new XAttribute("version", CurrentPatchSchemaVersion.ToString(CultureInfo.InvariantCulture)),
                        new XElement(ns + "PatchName", this.Name),
                        new XElement(ns + "RhythmType", this.RhythmType),
                        bank.SupportsStopModes ? new XElement(ns + "StopMode", this.StopMode) : null,
                        new XElement(ns + "SettingsVersion", 0.ToString(CultureInfo.InvariantCulture)),
                        new XElement(ns + "ID", this.ID),
                        new XElement(ns + "Metadata",
                            new XElement(ns + "Description", this.Description),
                            new XElement(ns + "Artist", this.Artist),
                            new XElement(ns + "Genre", this.Genre),
                            new XElement(ns + "Rating", this.Rating.ToString(CultureInfo.InvariantCulture)),
                            new XElement(ns + "Tags", this.TagsAsString))));
            }

            return doc.SaveAsString();
        }

        /// <summary>
        /// Makes each new phrase a JamManPhrase, which the casts throughout this class rely on.
        /// </summary>
        protected override Phrase CreatePhrase()
        {
            return new JamManPhrase();
        }

        /// <summary>
        /// Sets up under SyncObject: copies the source's shallow status unless the action is
        /// CopyAllAsUnique, locks out saves, and hands off to the base. When the base succeeds,
        /// saving is re-enabled. If the source has content, settings and phrases are saved; if it
        /// is DefaultEmpty, the folder is deleted. The deep status then becomes Unmodified or
        /// DefaultEmpty before the caller's success handler runs.
        /// </summary>
        public override void IntegrateFromAsync(Patch source, IntegrationAction action, Action successHandler, Action<Exception> failureHandler)
        {
            JamManPatch sourcePatch;
            Action mySuccessHandler = null;

            bool lockTaken = false;

            try
            {
                // lockTaken makes sure Exit runs only if Enter succeeded. The lock covers only the
                // setup and the start of the base call, so the callbacks may run after it is
                // released.
                Monitor.Enter(SyncObject, ref lockTaken);

                Action localSuccessHandler = delegate()
                {
                    // A DefaultEmpty source means the integration emptied this patch.
                    if (source.DeepModifiedStatus != ModifiedStates.DefaultEmpty)
                        this.SetDeepModifiedStatus(ModifiedStates.Unmodified);
                    else
                        this.SetDeepModifiedStatus(ModifiedStates.DefaultEmpty);

                    successHandler();
                };

                sourcePatch = source as JamManPatch;

                if (sourcePatch != null && action != IntegrationAction.CopyAllAsUnique)
                {
                    // A copy-as-unique integration keeps this patch's own status instead of taking
                    // the source's.
                    this.ShallowModifiedStatus = sourcePatch.ShallowModifiedStatus;
                }

                // During an integration, we want to lockout saves because we might buffer
                // some output prior to all integration being completed.  We'll do the save
                // at the end if all else looks good.
                _lockoutSave = true;

                mySuccessHandler = delegate()
                {
                    _lockoutSave = false;

                    if (source.DeepModifiedStatus != ModifiedStates.DefaultEmpty)
                    {
                        if (this.Owner != null)
                            TrySavePatchSettingsAsync(true, localSuccessHandler, failureHandler);
                        else
                            localSuccessHandler();
                    }
                    else
                    {
                        if (this.Owner != null)
                            this.FolderPath.FileSystem.DeleteFolderAsync(this.FolderPath.Path, true, localSuccessHandler, ex => localSuccessHandler(), Deployment.Current.Dispatcher);
                        else
                            localSuccessHandler();
                    }
                };

                // On failure, saving is re-enabled before the caller's handler runs.
                base.IntegrateFromAsync(source, action, mySuccessHandler, ex => { this._lockoutSave = false; failureHandler(ex); });
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(SyncObject);
            }
        }

        /// <summary>
        /// A change that causes dirtiness marks only the patch, not its phrases, and may start an
        /// automatic save. This is suppressed while deserializing.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName, bool causesDirtiness)
        {
            base.OnPropertyChanged(propertyName, causesDirtiness);

            if (causesDirtiness && !Deserializing)
                this.SetDirty(true, false);
        }

        #region File I/O Methods

        /// <summary>
        /// Loads a Patch from file system structure asynchronously.
        /// </summary>
        public static void LoadPatchAsync(FileSystemPath folderPath, Action<JamManPatch, int> successHandler, Action<int, Exception> failureHandler)
        {
            // Parses the patch index from the folder name, loads the settings file, lists the
            // subfolders and loads each one as a phrase in sequence, then clears the dirty flags
            // and reports. Every handler receives the zero-based index, which is -1 if parsing
            // failed.
            if (successHandler == null)
                throw new ArgumentNullException("successHandler");

            if (failureHandler == null)
                throw new ArgumentNullException("failureHandler");

            // Specialized for JamMan
            string patchIndexString = folderPath.Path.Substring(folderPath.Path.Length - 3, 2);
            // The index is taken from the two characters before the path's last one. A path ending
            // in "Patch07/" gives "07", which parses to 7 and becomes zero-based 6.
            int patchIndex = -1;

            try
            {
                // Non-digit characters throw here, and the failure is reported with index -1.
                patchIndex = int.Parse(patchIndexString);
                patchIndex--;

                // Patch indices are 00 - 98 in recent firmware releases
                if (patchIndex < 0 || patchIndex >= 99)
                {
                    // Folder numbers 01 to 99 map to indices 0 to 98. "00" gives -1 and is
                    // rejected.
                    failureHandler(patchIndex, new IndexOutOfRangeException("The parsed patch index is out of range"));
                    return;
                }
            }
            catch (Exception e)
            {
                failureHandler(patchIndex, e);
                return;
            }

            FileSystemPath patchSettingsPath = folderPath.AppendPath(DeviceSettingsFileName);

            LoadPatchSettingsAsync(patchSettingsPath,
                patch =>
                {
                    // Phrase loading starts only after the settings have parsed successfully.
                    folderPath.FileSystem.GetFolderContentsAsync(folderPath.Path, folderContents =>
                    {
                        string[] subfolderNames = folderContents.SubfolderNames;

                        // Phrases load one at a time, and each success callback starts the next.
                        var phraseFolderEnum = subfolderNames.GetEnumerator();
                        bool defaultPhraseRemoved = false;

                        Action phraseLoadAction = null;

                        phraseLoadAction = delegate()
                        {
                            if (phraseFolderEnum.MoveNext())
                            {
                                string phraseFolderName = (string)phraseFolderEnum.Current;

                                FileSystemPath phraseFolderPath = folderPath.AppendPath(
                                    phraseFolderName + folderPath.FileSystem.DirectorySeparator);

                                JamManPhrase.LoadPhraseAsync(phraseFolderPath,
                                    (phrase, index) =>
                                    {
                                        try
                                        {
                                            // The new patch's default phrase gives way to the
                                            // first loaded one; each phrase goes to its parsed
                                            // index among those loaded.
                                            if (!defaultPhraseRemoved)
                                            {
                                                patch.Phrases.Clear();
                                                defaultPhraseRemoved = true;
                                            }
                                            // Math.Min keeps the insert within range. With two
                                            // phrases loaded, a parsed index of 5 inserts at
                                            // position 2.
                                            patch.Phrases.Insert(Math.Min(index, patch.Phrases.Count), phrase);

                                            phraseLoadAction();
                                        }
                                        catch (Exception ex)
                                        {
                                            // Because phraseLoadAction runs inside this try, a
                                            // synchronous throw while starting the next phrase's
                                            // load also lands here.
                                            failureHandler(patchIndex, ex);
                                        }
                                    },
                                    ex =>
                                    {
                                        failureHandler(patchIndex, ex);
                                    });
                            }
                            else
                            {
                                // Reset the dirty status of the patch and all its phrases
                                patch.ClearDeepDirtyStatus();

                                // All phrases have been loaded
                                successHandler(patch, patchIndex);
                            }
                        };

                        // With no subfolders, this goes straight to success and the patch keeps
                        // its default phrase.
                        phraseLoadAction();       
                    },
                    ex =>
                    {
                        failureHandler(patchIndex, ex);
                    },
                    Deployment.Current.Dispatcher);
                },
                ex =>
                {
                    failureHandler(patchIndex, ex);
                });
        }

        /// <summary>
        /// Loads a Patch from a well-known location asynchronously.
        /// </summary>
        static void LoadPatchSettingsAsync(FileSystemPath patchFilePath, Action<JamManPatch> successHandler, Action<Exception> failureHandler)
        {
            // Opens the file for reading, rejects an empty file, reads it whole into a buffer
            // sized to the file length, decodes it as UTF-8 and parses it. The stream is closed
            // before any result is reported.
            if (successHandler == null)
                throw new ArgumentNullException("successHandler");

            if (failureHandler == null)
                throw new ArgumentNullException("failureHandler");

            patchFilePath.FileSystem.OpenFileAsync(
                patchFilePath.Path,
                FileAccess.Read,
                GreenglassFileMode.Open,
                fileStream =>
                {
                    // For an empty file the stream is closed first. If closing fails, that error
                    // is reported instead of the empty-file message.
                    if (fileStream.Length == 0)
                    {
                        fileStream.Close(
                            fileStream_ => failureHandler(new Exception("The file is empty")),
                            (fileStream_, ex) => failureHandler(ex),
                            Deployment.Current.Dispatcher);

                        return;
                    }

                    // Capacity equals the file length, so a single read request covers the whole
                    // file.
                    var memoryStream = new MemoryStream((int)fileStream.Length);

                    fileStream.Read(memoryStream.GetBuffer(), 0, memoryStream.Capacity,
                        (fileStream_, buffer, offset, count) =>
                        {
                            try
                            {
                                string xmlData =
                                    UTF8Encoding.UTF8.GetString(buffer, 0, buffer.Length);

                                try
                                {
                                    JamManPatch patch = LoadFromDevice(xmlData);

                                    fileStream_.Close(fileStream__ => successHandler(patch),
                                                     (fileStream__, ex) => failureHandler(ex),
                                                     Deployment.Current.Dispatcher);
                                }
                                catch (Exception ex)
                                {
                                    // A parse error is reported after the close. If the close also
                                    // fails, the parse error is still the one passed on.
                                    fileStream_.Close(
                                        fileStream__ => failureHandler(ex),
                                        (fileStream__, ex_) => failureHandler(ex),
                                        Deployment.Current.Dispatcher);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors thrown outside the inner try, such as decoding failures,
                                // are reported here without closing the stream.
                                failureHandler(ex);
                            }
                        },
                        (fileStream_, ex) =>
                            fileStream_.Close(
                                fileStream__ => failureHandler(ex),
                                (fileStream__, ex_) => failureHandler(ex),
                                Deployment.Current.Dispatcher),
                        Deployment.Current.Dispatcher);
                },
                ex =>
                    {
                        failureHandler(ex);
                    },
                Deployment.Current.Dispatcher);
        }

        /// <summary>
        /// Saves the patch settings to file storage presuming it has an Owner and the
        /// patch and its contained phrases are not all deleted.
        /// </summary>
        public void TrySavePatchSettingsAsync(
            bool savePhrasesToo, Action successHandler, Action<Exception> failureHandler)
        {
            // Requires Owner. If the deep status is DefaultEmpty, the patch folder is deleted
            // instead of written. Otherwise the folder is created, patch.xml is written and, if
            // requested, each phrase is saved in list order, with its dirty flag cleared after its
            // save. The patch flag is cleared last, and then success is reported.
            if (Owner == null)
                throw new InvalidOperationException("Owner must be valid upon entry");

            if (successHandler == null)
                throw new ArgumentNullException("successHandler");

            if (failureHandler == null)
                throw new ArgumentNullException("failureHandler");

            bool deletePatch =
                this.DeepModifiedStatus == ModifiedStates.DefaultEmpty;

            if (deletePatch)
            {
                // We probably don't need to wait for this to complete
                this.FolderPath.FileSystem.DeleteFolderAsync(this.FolderPath.Path, true,
                    delegate()
                    {
                        // Only a successful deletion clears the flag and reports success. The
                        // failure handler does nothing.
                        _dirty = false;

                        successHandler();
                    },
                    ex =>
                    {
                    },
                    Deployment.Current.Dispatcher);

                return;
            }

            // Captured by savePhraseAction and advanced once per step.
            int i = 0;

            Action savePhraseAction = null;

            savePhraseAction = delegate()
            {
                // Count is read again at every step, so phrases appended during the save are
                // included.
                if (i < this.Phrases.Count)
                {
                    JamManPhrase phrase = (JamManPhrase)this.Phrases[i++];

                    // Checked before each phrase. If the patch leaves its bank mid-save, the chain
                    // stops without calling either handler.
                    if (this.Owner != null)
                    {
                        phrase.TrySaveSettingsAsync(
                            delegate()
                            {
                                phrase.Dirty = false;
                                savePhraseAction();
                            },
                            failureHandler);
                    }
                    else
                        return; // The patch was deleted mid-save; we'll let it die silently...
                }
                else
                {
                    _dirty = false;

                    successHandler();
                }
            };

            // The folder is created first, then the settings file is opened in Create mode.
            this.FolderPath.FileSystem.CreateFolderAsync(this.FolderPath.Path, false, delegate()
            {
                this.SettingsFilePath.FileSystem.OpenFileAsync(this.SettingsFilePath.Path, FileAccess.ReadWrite, GreenglassFileMode.Create,
                fileStream =>
                {
                    // The XML is built when the file opens, so it captures the patch as it is at
                    // that moment.
                    string data =
                        this.SaveForDevice();

                    byte[] buffer =
                        UTF8Encoding.UTF8.GetBytes(data);

                    fileStream.Write(
                        buffer,
                        0,
                        buffer.Length,
                        (fileStream_, count) =>
                        {
                            fileStream_.Close(
                                fileStream__ =>
                                {
                                    // The next step starts only after the stream has closed, so
                                    // phrase saves never overlap the settings write.
                                    if (savePhrasesToo)
                                    {
                                        savePhraseAction();
                                    }
                                    else
                                    {
                                        // Without phrase saving, the patch flag clears once the
                                        // settings file has closed.
                                        _dirty = false;
                                        successHandler();
                                    }
                                },
                                (fileStream__, ex) => failureHandler(ex),
                                Deployment.Current.Dispatcher);
                        },
                        (fileStream_, ex) =>
                        {
                            fileStream_.Close(
                                fileStream__ => failureHandler(ex),
                                (fileStream__, ex_) => failureHandler(ex),
                                Deployment.Current.Dispatcher);
                        },
                        Deployment.Current.Dispatcher);
                    },
                    ex =>
                    {
                        failureHandler(ex);
                    },
                    Deployment.Current.Dispatcher);
              },
              ex =>
              {
                  failureHandler(ex);
              },
              Deployment.Current.Dispatcher);
        }

        #endregion File I/O Methods

        #endregion Methods

        #region Event Handlers

        /// <summary>
        /// Raised when the patch flag changes and also forwarded from any phrase in the list.
        /// </summary>
        public event EventHandler DirtyStatusChanged;
        protected void OnDirtyStatusChanged()
        {
            if (DirtyStatusChanged != null)
                DirtyStatusChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the phrases' owner links and event subscriptions in step with the list. Added
        /// phrases get this patch as owner and a handler; removed ones lose both. A replacement
        /// does both steps.
        /// </summary>
        protected override void OnPhrasesCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            base.OnPhrasesCollectionChanged(args);

            if (args.NewItems != null)
            {
                foreach (JamManPhrase phrase in args.NewItems)
                {
                    phrase.OwnerPatch = this;
                    phrase.DirtyStatusChanged += new EventHandler(phrase_DirtyStatusChanged);
                }
            }

            if (args.OldItems != null)
            {
                foreach (JamManPhrase phrase in args.OldItems)
                {
                    phrase.OwnerPatch = null;
                    phrase.DirtyStatusChanged -= new EventHandler(phrase_DirtyStatusChanged);
                }
            }
        }

        /// <summary>
        /// Forwards a phrase's flag change, so listeners on the patch see phrase dirtiness too.
        /// </summary>
        void phrase_DirtyStatusChanged(object sender, EventArgs e)
        {
            OnDirtyStatusChanged();
        }

        #endregion Event Handlers

        #region Properties

        /// <summary>
        /// Reads the explicit IOwnable implementation and hides the base Owner. It is null until
        /// the patch is placed in a container.
        /// </summary>
        internal new IPatchContainer Owner
        {
            get
            {
                return ((IOwnable<IPatchContainer>)this).Owner;
            }
        }

        #endregion Properties

        #region Fields

        Guid _ancestorID;
        /// <summary>
        /// The patch's own status bits. DeepModifiedStatus adds the phrases' bits on top.
        /// </summary>
        ModifiedStates _selfModifiedStatus;
        /// <summary>
        /// Marks unsaved changes. It is cleared after a completed save, on deserialization and by
        /// ClearDeepDirtyStatus.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Backing field for LibraryClone. Set it through the property so the event subscriptions
        /// move with it.
        /// </summary>
        Patch _libraryClone;
        /// <summary>
        /// While true, no new save round starts and a finished round does not queue another.
        /// </summary>
        bool _lockoutSave;

        #endregion Fields

        #region Constants

        /// <summary>
        /// Folder prefix that FolderPath combines with the two-digit position.
        /// </summary>
        public const string DeviceFolderBaseName = "Patch";
        public const string DeviceSettingsFileName = "patch.xml";

        /// <summary>
        /// Written by SaveForDevice and required to match exactly by LoadFromDevice.
        /// </summary>
        const int CurrentPatchSchemaVersion = 1;

        #endregion Constants
    }
}
