/*
 * Models a named list of patch slots that the constructor creates with 99 entries in a fixed-size
 * observable collection. Each list has a Guid and is owned by a LocalLibrary, which also serves as
 * its parent in the hierarchy. The constructor's slot factory subscribes each patch's
 * PropertyChanged, and the CollectionChanged handler moves that subscription from outgoing to
 * incoming patches whenever slots change. Data contract serialization covers the patches and the
 * name, and OnDeserialized passes the context on to the collection. The list reports no children
 * in the hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Collections.Specialized;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
    [DataContract]
    [KnownType(typeof(FixedSizeObservableCollection<Patch>))]
    public class JamList : HierarchyMemberBase, INotifyPropertyChanged, IPatchContainer, IHierarchyMember, IOwnable<LocalLibrary>
    {
        #region Fields

        private FixedSizeObservableCollection<Patch> _patches;
        private string _name;
        private Guid _id;
        private LocalLibrary _owner;

        public const string DefaultNewJamListName = "New JamList";
        public const string ClipboardDataFormat = "Valvavel.Device.JamMan.JamList";
        const string _emptyPatchBaseName = "Empty Loop";
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructors
        public JamList()
        {
            _id = Guid.NewGuid();
            // The capacity is 99, and the factory builds an empty Patch for each index and
            // subscribes to it.
            _patches = new FixedSizeObservableCollection<Patch>(99, index =>
                {
                    var patch = new Patch();
                    patch.PropertyChanged += new PropertyChangedEventHandler(patch_PropertyChanged);
                    return patch;
                });
            _patches.CollectionChanged += new NotifyCollectionChangedEventHandler(_patches_CollectionChanged);
        }

        /// <summary>
        /// Keeps subscriptions in step with slot contents: patches leaving the list are
        /// unsubscribed and arriving ones are subscribed, so a patch replaced in ErasePatchesAsync
        /// stops reporting here. Removing with a new delegate instance works because delegates
        /// compare equal by target and method.
        /// </summary>
        private void _patches_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (Patch patch in e.OldItems)
                {
                    patch.PropertyChanged -= new PropertyChangedEventHandler(patch_PropertyChanged);
                }
            }

            if (e.NewItems != null)
            {
                foreach (Patch patch in e.NewItems)
                {
                    patch.PropertyChanged += new PropertyChangedEventHandler(patch_PropertyChanged);
                }
            }
        }

        void patch_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
        #endregion

        #region Serialization
        /// <summary>
        /// The serializer calls this after reading the members; the context goes on to the
        /// collection.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            _patches.OnDeserialized(context);
        }

        [DataMember(Name = "Patches")]
        public ObservableCollection<Patch> Patches
        {
            get
            {
                // Creates the collection on first access when it is null, for example when
                // deserialization skipped the constructor. This path uses the collection's
                // parameterless constructor but attaches the same CollectionChanged handler.
                if (_patches == null)
                {
                    _patches = new FixedSizeObservableCollection<Patch>();
                    _patches.CollectionChanged += new NotifyCollectionChangedEventHandler(_patches_CollectionChanged);
                }
                return _patches;
            }
        }
        #endregion

        #region Properties
        public bool IsFixedSize
        {
            // Reports a fixed patch count to consumers of IPatchContainer.
            get { return true; }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public FileSystem FileSystem
        {
            // Resolves the file system through the desktop integration singleton on every read
            // instead of storing it.
            get { return DesktopIntegrationManager.Instance.HostEndPoint.FileSystem; }
        }
        public string FolderPath
        {
            get { throw new NotImplementedException(); }
        }
        public AudioFormat NativeAudioFormat
        {
            // Goes through the owner, so it throws a NullReferenceException while no library owns
            // this list.
            get { return Library.NativeAudioFormat; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Overwrites each slot in place with a fresh empty Patch. The work runs inline, so
        /// successHandler is called before the method returns, and an exception from any assignment
        /// or from successHandler itself goes to failureHandler.
        /// </summary>
        public void ErasePatchesAsync(Action successHandler, Action<Exception> failureHandler)
        {
            try
            {
                for (int i = 0; i < Patches.Count; i++)
                {
                    Patches[i] = new Patch(); // i.e. erase
                }
                successHandler();
            }
            catch (Exception ex)
            {
                failureHandler(ex);
            }
        }

        public virtual string GetDuplicatedPatchName(string proposedName)
        {
            return proposedName;
        }
        #endregion

        #region IPatchContainer implementation

        public bool CanCopyPatchesFrom(IPatchContainer source)
        {
            // Accepts any source that is not a JamManBank, including null.
            return !(source is JamManBank);
        }

        public void CopyPatchesFromAsync(IPatchContainer source, Action completionHandler, Action<Exception> errorHandler, Func<string, double, bool> progressCallback)
        {
            throw new NotImplementedException();
        }

        public Patch CreatePatch()
        {
            return new Patch();
        }

        public FileSystemPath GetCurrentPhraseAudioFilePath(Phrase phrase)
        {
            // Returns the path the phrase itself holds, with no lookup specific to this container.
            return phrase.AudioFilePath;
        }
        #endregion
        #region IOwnable<LocalLibrary> implementation

        public LocalLibrary Library
        {
            // Reads the explicitly implemented Owner, which returns _owner; it stays null until an
            // owner is assigned.
            get { return ((IOwnable<LocalLibrary>)this).Owner; }
        }
        #endregion

        public bool SupportsStopModes
        {
            get { return true; }
        }

        public bool SupportsReversePlayback
        {
            get { return true; }
        }

        #region INotifyPropertyChanged implementation

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region IOwnable<LocalLibrary> Members

        /// <summary>
        /// An explicit implementation, so the owner can be set only through an
        /// IOwnable&lt;LocalLibrary&gt; reference.
        /// </summary>
        LocalLibrary IOwnable<LocalLibrary>.Owner { get { return _owner;} set { _owner = value; } }

        #endregion

        #region HierarchyMemberBase Implementation
        public override Guid ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public override IHierarchyMember Parent
        {
            // The parent is the owning library, so assigning Owner also places the list in the
            // hierarchy.
            get { return _owner; }
        }

        protected override IEnumerable<IHierarchyMember> Children
        {
            // Patches are not exposed as hierarchy members.
            get { return Enumerable.Empty<IHierarchyMember>(); }
        }
        #endregion
    }
}
