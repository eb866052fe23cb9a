using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;

using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;
	
namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// ViewModel class that wraps a JamList.
	/// </summary>
	public class JamListViewModel : PatchContainerViewModel
	{
		/// <summary>
		/// Wraps a JamList so its patches can be shown and replaced through the shared container
		/// view model.
		/// </summary>
		public JamListViewModel(JamList model)
			: base(model)
		{
		}

		/// <summary>
		/// Swaps the patch in place and calls completionHandler before returning. The audio paths,
		/// transfer op, source format and progress flag are not used here.
		/// </summary>
		public override void ReplacePatchAsync(int logicalIndex, 
			Patch newPatch,
			IList<FileSystemPath> newPatchAudioFilePaths,
			AudioFileTransferOp fileOp,
			AudioFormat sourceAudioFormat,
			bool showProgressDialog,
			Action completionHandler,
			Action<Exception> errorHandler)
		{
			Model.Patches[logicalIndex] = newPatch;
			completionHandler();
		}
	}

	/// <summary>
	/// A collection of Phrases, and associated metadata, that together constitute a loop
	/// recorded with, and playable on, the JamMan. "Patch" is the official JamMan term for a loop.
	/// </summary>
	[KnownType(typeof(Phrase))]
	[DataContract(IsReference=true)]
	public class Patch : HierarchyMemberBase, IPatch, IOwnable<IPatchContainer>
	{
		public const string DefaultNewPatchName = "Loop";
		public const string ClipboardDataFormatMultiple = "Valvavel.Device.JamMan.Patch-Multi";
		public const string DeviceXmlFileName = "patch.xml";
		public const string DeviceXmlNamespace = @"http://schemas.velmevik.com/JamMan/Patch";
		/// <summary>
		/// The floor for ProgressLength. 50,000,000 ticks of 100 ns is 5 seconds.
		/// </summary>
		public const int MinProgressLoopLengthTicks = 50000000;	// A few seconds of recording, so 0 progress is always visible.
		/// <summary>
		/// Shared instance built by the parameterless constructor, so it has one phrase and ID
		/// Guid.Empty, set again after the name, which gave it an ID.
		/// </summary>
		static public Patch DefaultPatch = new Patch { Name = "Default", ID = Guid.Empty }; 

		private Guid _id;
		private string _name;
		private string _description;
		private JamMan.Genre _genre;
		private string _artist;
		private double _rating;
		private StopMode _stopMode;
		private RhythmType _rhythmType;
		private string[] _tags;
		private DateTime? _lastSyncDate;
		private ObservableCollection<IPhrase> _phrases;
		private bool _deserializing;

		private IPatchContainer _ownerContainer;
		
		public event EventHandler Disposing;
		public event EventHandler Changed;

		private object _syncObject = new object();

		/// <summary>
		/// A new patch starts with one phrase, so Length always has a phrase to take the maximum
		/// of. CreatePhrase is virtual and runs before any derived constructor body.
		/// </summary>
		public Patch()
		{
			_name = string.Empty;
			_description = string.Empty;
			_artist = string.Empty;
			_tags = new string[] { };
			_id = Guid.Empty;
			Phrases.Add(CreatePhrase());
		}

		/// <summary>
		/// DataContract deserialization skips constructors and field initializers, so the lock
		/// object is created here. The flag keeps property setters from raising events or assigning
		/// IDs while members are filled in.
		/// </summary>
		[OnDeserializing]
		public void OnDeserializing(StreamingContext context)
		{
			Deserializing = true;
			_syncObject = new object();
		}

		[OnDeserialized]
		public void OnDeserialized(StreamingContext context)
		{
			Deserializing = false;
		}

		/// <summary>
		/// The identity of the patch. Guid.Empty marks the default, empty patch.
		/// </summary>
		[DataMember]
		public override Guid ID
		{
			get { lock (_syncObject) return _id; }
			set
			{
				SetID(value);
			}
		}

		/// <summary>
		/// Raised without dirtiness so that setting Guid.Empty is not replaced at once by
		/// EnsureHasValidID.
		/// </summary>
		public virtual void SetID(Guid id)
		{
			lock (_syncObject)
			{
				_id = id;
			}
			OnPropertyChanged("ID", false);
			OnPropertyChanged("IsDefault", false);
		}


		/// <summary>
		/// Every phrase must be a Phrase, or the cast throws.
		/// </summary>
		public void AssignNewIDs()
		{
			SetID(Guid.NewGuid());
			foreach (Phrase phrase in Phrases)
			{
				phrase.ID = Guid.NewGuid();
			}
		}

		/// <summary>
		/// The name of the Patch.
		/// </summary>
		[DataMember]
		public string Name
		{
			get { return _name; }
			set
			{
				_name = value;
				OnPropertyChanged("Name");
			}
		}

		/// <summary>
		/// Max throws on an empty Phrases collection.
		/// </summary>
		public TimeSpan Length
		{
			get
			{
				return Phrases.Max(p => p.Length);
			}
		}


		/// <summary>
		/// An arbitrary string, used as a note about the Patch.
		/// </summary>
		[DataMember]
		public string Description
		{
			get { return _description; }
			set
			{
				_description = value;
				OnPropertyChanged("Description");
			}
		}

		/// <summary>
		/// Each Patch is assigned a Genre.
		/// </summary>
		[DataMember]
		public Genre Genre
		{
			get { return _genre; }
			set
			{
				_genre = value;
				OnPropertyChanged("Genre");
			}
		}

		/// <summary>
		/// An optional string, intended to be used for any artist or band that played on the Patch.
		/// </summary>
		[DataMember]
		public string Artist
		{
			get { return _artist; }
			set
			{
				_artist = value;
				OnPropertyChanged("Artist");
			}
		}
		/// <summary>
		/// Points between 0 (worst) and 1.0 (best).
		/// </summary>
		[DataMember]
		public double Rating
		{
			// Accepts 0 through 1.0 inclusive. Anything else throws before the value or lock is
			// touched.
			get { lock (_syncObject) return _rating; }
			set
			{
				if (value < 0 || value > 1.0)
					throw new ArgumentException("The value must be between 0 and 1.0 inclusive");

				lock (_syncObject)
				{
					_rating = value;
				}
				OnPropertyChanged("Rating");
			}
		}

		/// <summary>
		/// The means by which the device should stop playback when the patch has finished
		/// playing and it's time to stop.
		/// </summary>
		[DataMember]
		public StopMode StopMode
		{
			get { return _stopMode; }
			set
			{
				_stopMode = value;
				OnPropertyChanged("StopMode");
			}
		}

		/// <summary>
		/// The rhythm track that should be used during playback of this patch, if any.
		/// </summary>
		[DataMember]
		public RhythmType RhythmType
		{
			get { return _rhythmType; }
			set
			{
				_rhythmType = value;
				OnPropertyChanged("RhythmType");
			}
		}

		/// <summary>
		/// The getter joins in the original order. For [a, b, c], reversed to [c, b, a], it folds
		/// to "b, c" and then "a, b, c". The setter trims each piece and needs a non-null value. An
		/// empty string yields one empty tag.
		/// </summary>
		public string TagsAsString
		{
			get
			{
				lock (_syncObject)
				{
					if (Tags == null || Tags.Length == 0)
						return string.Empty;

					return Tags.Reverse().Aggregate((accumList, nextTag) =>
						nextTag + ", " + accumList);
				}
			}
			set
			{
				String[] tagsSplit = value.Split(new char[] { ',' });
				Tags = tagsSplit.Select(t => t.Trim()).ToArray();
			}
		}

		/// <summary>
		/// An array of tags that allows for searching and filtering.
		/// </summary>
		[DataMember]
		public string[] Tags
		{
			get { return _tags; }
			set
			{
				_tags = value;
				OnPropertyChanged("Tags");
				OnPropertyChanged("TagsAsString");
			}
		}

		/// <summary>
		/// A sync stamp does not make the patch dirty.
		/// </summary>
		[DataMember]
		public virtual DateTime? LastSyncDate
		{
			get { return _lastSyncDate; }
			set
			{
				lock (SyncObject)
				{
					_lastSyncDate = value;
					OnPropertyChanged("LastSyncDate", false);
				}
			}
		}

		/// <summary>
		/// Created lazily because deserialization bypasses the constructor. The CollectionChanged
		/// handler is attached once, when the collection is created.
		/// </summary>
		[DataMember]
		public ObservableCollection<IPhrase> Phrases
		{
			get
			{
				lock (_syncObject)
				{
					if (_phrases == null)
					{
						_phrases = new OwnerCollection<IPhrase, IPatch>(this);
						_phrases.CollectionChanged += (sender, args) => OnPhrasesCollectionChanged(args);
					}
				}
				return _phrases;
			}
		}

		/// <summary>
		/// Only the ID is checked. Guid.Empty means the untouched default patch.
		/// </summary>
		public virtual ModifiedStates ShallowModifiedStatus
		{
			get
			{
				lock (SyncObject)
				{
					if (this.ID == Guid.Empty)
						return ModifiedStates.DefaultEmpty;

					return ModifiedStates.Unmodified;
				}
			}
			// The status follows from the ID here, so it cannot be set.
			set { throw new NotSupportedException(); }
		}

		public virtual ModifiedStates DeepModifiedStatus
		{
			get { return ShallowModifiedStatus; }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// With the unique actions, the target keeps or gets its own ID, never the source's. With
		/// the other actions, it takes the source ID.
		/// </summary>
		public virtual void IntegrateFromAsync(Patch source, IntegrationAction action,
			Action successHandler, Action<Exception> failureHandler)
		{
			lock (SyncObject)
			{
				if (action == IntegrationAction.CopyAllAsUnique ||
					action == IntegrationAction.CopyPropertiesAsUnique)
				{
					EnsureHasValidID();
					if (ID == source.ID)
					{
						SetID(Guid.NewGuid());
					}
				}
				else
				{
					SetID(source.ID);
				}

				Name = source.Name;
				Description = source.Description;
				Artist = source.Artist;
				Genre = source.Genre;
				Rating = source.Rating;
				TagsAsString = source.TagsAsString;
				RhythmType = source.RhythmType;
				StopMode = source.StopMode;

				// This must follow the property copies. Each setter dirties the patch and would
				// give it a new ID, so a default-empty source is reset to Guid.Empty afterwards.
				if (source.DeepModifiedStatus == ModifiedStates.DefaultEmpty)
				{
					SetID(Guid.Empty);
				}

				// Now, go through the phrases one-by-one, calling async integrate for each.
				// Because we can't simply do a for() loop, the steps are actually split up
				// by the continuation callbacks at the end of each phrase integration.
				Phrases.Clear();
				IEnumerator<IPhrase> phrasesEnum = source.Phrases.GetEnumerator();

				// Each phrase is integrated in the completion callback of the one before it. If a
				// phrase completes asynchronously, later steps run after the lock has been
				// released. On failure, only the failing phrase is removed, and the phrases
				// already added stay.
				Action phraseIntegrateAction = null;
				phraseIntegrateAction = () =>
				{
					if (phrasesEnum.MoveNext())
					{
						Phrase sourcePhrase = (Phrase)phrasesEnum.Current;
						Phrase targetPhrase = CreatePhrase();
						Phrases.Add(targetPhrase);
						targetPhrase.IntegrateFromAsync(sourcePhrase, action,
							() => phraseIntegrateAction(),
							(ex) =>
							{
								// back out the phrase if integrate failed.
								Phrases.Remove(targetPhrase);
								// on failure, fail entire operation.
								failureHandler(ex);
							});
					}
					else
					{
						successHandler();
					}
				};
				phraseIntegrateAction();
			}
		}

		public FileSystemPath[] GetDeclaredPhraseAudioFilePaths()
		{
			return Phrases.Select(p => (p as Phrase).AudioFilePath).ToArray();
		}

		/// <summary>
		/// Same length and order as Phrases. A phrase without audio gives FileSystemPath.Null.
		/// </summary>
		public FileSystemPath[] GetActualPhraseAudioFilePaths()
		{
			return Phrases.Select(p => ((p as Phrase).HasAudio) ? (p as Phrase).AudioFilePath : FileSystemPath.Null).ToArray();
		}

		/// <summary>
		/// A 2 s loop reports 50,000,000 ticks. An 8 s loop reports 80,000,000.
		/// </summary>
		public long ProgressLength
		{
			get
			{
				var l = Length;
				return (l.Ticks > MinProgressLoopLengthTicks)
					? Length.Ticks
					: MinProgressLoopLengthTicks;
			}
		}

		protected virtual Phrase CreatePhrase()
		{
			return new Phrase();
		}

		protected object SyncObject
		{
			get { return _syncObject; }
		}

		protected bool Deserializing
		{
			get { return _deserializing; }
			set { _deserializing = value; }
		}

		protected void OnPropertyChanged(string propertyName)
		{
			OnPropertyChanged(propertyName, true);
		}

		/// <summary>
		/// The first dirtying edit to a default patch gives it a new ID. From then on it no longer
		/// reports DefaultEmpty.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName, bool causesDirtiness)
		{
			if (Deserializing)
				return;

			if (causesDirtiness)
			{
				EnsureHasValidID();
			}

			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

			OnChanged();
		}

		protected virtual void OnPhrasesCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			if (args.NewItems != null)
			{
				foreach (Phrase p in args.NewItems)
				{
					p.PropertyChanged += new PropertyChangedEventHandler(phrase_PropertyChanged);
				}
			}

			if (args.OldItems != null)
			{
				foreach (Phrase p in args.OldItems)
				{
					p.PropertyChanged -= new PropertyChangedEventHandler(phrase_PropertyChanged);
				}
			}

			OnChanged();
		}

		void phrase_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPhrasePropertyChanged(e);
			OnChanged();
		}

		/// <summary>
		/// Length is derived from the phrases, so a phrase length change is re-raised as a dirtying
		/// change on the patch.
		/// </summary>
		protected virtual void OnPhrasePropertyChanged(PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Length")
			{
				OnPropertyChanged("Length");
			}
		}

		private void OnChanged()
		{
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}

		protected void EnsureHasValidID()
		{
			if (ID == Guid.Empty)
			{
				SetID(Guid.NewGuid());
			}
		}

		/// <summary>
		/// Needs an Owner. A patch with no owner throws here.
		/// </summary>
		public virtual FileSystemPath FolderPath
		{
			get 
			{
				IPatchContainer owner = Owner;
				return new FileSystemPath(owner.FileSystem, owner.FolderPath);
			}
		}
			
		public void Dispose()
		{
			if (Disposing != null)
				Disposing(this, EventArgs.Empty);
		}

		#region IOwnable<IPatchContainer> Members

		/// <summary>
		/// Only settable through the interface. The public Owner is read-only.
		/// </summary>
		IPatchContainer IOwnable<IPatchContainer>.Owner
		{
			get { return _ownerContainer; }
			set { _ownerContainer = value; }
		}

		#endregion

		public IPatchContainer Owner
		{
			get
			{
				return _ownerContainer;
			}
		}
		#region IHierarchicalResource Members

		public override IHierarchyMember Parent
		{
			get { return _ownerContainer; }
		}

		protected override IEnumerable<IHierarchyMember> Children
		{
			get { return Enumerable.Empty<IHierarchyMember>(); }
		}

		#endregion
	}
}
