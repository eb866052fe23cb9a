using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// The loops and JamLists of the local library; also the root of the library database, which
	/// is stored on the host as DataContract XML.
	/// </summary>
	[DataContract(IsReference = true)]
	[KnownType(typeof(Patch))]
	[KnownType(typeof(Phrase))]
	[KnownType(typeof(JamList))]
	public class LocalLibrary : HierarchyMemberBase, IPatchContainer
	{
		/// <summary>
		/// Version 1 stores the loop lengths.
		/// </summary>
		public const int CurrentFileSchemaVersion = 1;

		private Guid _id;
		private OwnerCollection<Patch, IPatchContainer> _patches;
		private OwnerCollection<JamList, LocalLibrary> _jamLists;
		private IHierarchyMember _parent;

		public LocalLibrary()
		{
			_id = Guid.NewGuid();
			FileSchemaVersion = CurrentFileSchemaVersion;
		}

		#region Loading and saving

		private static DataContractSerializer Serializer
		{
			get { return new DataContractSerializer(typeof(LocalLibrary)); }
		}

		/// <summary>
		/// Reads the library database from the host file.
		/// </summary>
		public static void DeserializeAsync(string filePath, LibraryViewModel owner, Action<LocalLibrary> success, Action<Exception> failure)
		{
			var fileSystem = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
			fileSystem.OpenFileAsync(filePath, FileAccess.Read, Valvavel.WebApp.Framework.Greenglass.FileMode.OpenExisting, stream =>
			{
				var buffer = new byte[stream.Length];
				stream.Read(buffer, 0, buffer.Length, (stream_, data, offset, count) =>
				{
					stream_.Close(closed =>
					{
						LocalLibrary library;
						try
						{
							using (var reader = XmlDictionaryReader.CreateTextReader(data, offset, count, XmlDictionaryReaderQuotas.Max))
							{
								library = (LocalLibrary)Serializer.ReadObject(reader);
							}
						}
						catch (Exception ex)
						{
							failure(ex);
							return;
						}
						library._parent = owner;
						success(library);
					}, (closed, ex) => failure(ex), Deployment.Current.Dispatcher);
				}, (stream_, ex) => stream_.Close(closed => failure(ex), (closed, ex_) => failure(ex), Deployment.Current.Dispatcher),
				Deployment.Current.Dispatcher);
			}, failure, Deployment.Current.Dispatcher);
		}

		/// <summary>
		/// Writes the library database to the host file, creating its folder where needed.
		/// </summary>
		public void SerializeAsync(string filePath, Action completed, Action<Exception> failure)
		{
			byte[] data;
			using (var buffer = new MemoryStream())
			{
				Serializer.WriteObject(buffer, this);
				data = buffer.ToArray();
			}

			var fileSystem = FileSystem;
			fileSystem.CreateFolderAsync(fileSystem.GetFolderPath(filePath), false, () =>
				fileSystem.OpenFileAsync(filePath, FileAccess.Write, Valvavel.WebApp.Framework.Greenglass.FileMode.CreateOrTruncate, stream =>
					stream.Write(data, 0, data.Length,
						(stream_, written) => stream_.Close(closed => completed(), (closed, ex) => failure(ex), Deployment.Current.Dispatcher),
						(stream_, ex) => stream_.Close(closed => failure(ex), (closed, ex_) => failure(ex), Deployment.Current.Dispatcher),
						Deployment.Current.Dispatcher),
					failure, Deployment.Current.Dispatcher),
				failure, Deployment.Current.Dispatcher);
		}

		/// <summary>
		/// The schema version the database was written with; below 1 the loop lengths are missing.
		/// </summary>
		[DataMember]
		public int FileSchemaVersion { get; private set; }

		/// <summary>
		/// Works out the lengths of the loops from their audio, for a database written without them.
		/// </summary>
		public void FixupMissingLoopLengthsAsync(Action success, Action<Exception> failure)
		{
			Patches.SelectMany(patch => patch.Phrases.Cast<Phrase>())
				.Where(phrase => phrase.HasAudio)
				.ToList()
				.ForEachAsync((phrase, cont) => phrase.UpdateLengthFromAudioAsync(cont, failure),
					() =>
					{
						FileSchemaVersion = CurrentFileSchemaVersion;
						success();
					});
		}

		#endregion Loading and saving

		#region Contents

		[DataMember]
		public ObservableCollection<Patch> Patches
		{
			get
			{
				if (_patches == null)
				{
					_patches = new OwnerCollection<Patch, IPatchContainer>(this);
				}
				return _patches;
			}
		}

		[DataMember]
		public ObservableCollection<JamList> JamLists
		{
			get
			{
				if (_jamLists == null)
				{
					_jamLists = new OwnerCollection<JamList, LocalLibrary>(this);
				}
				return _jamLists;
			}
		}

		/// <summary>
		/// The JamLists that hold the loop.
		/// </summary>
		public IEnumerable<JamList> GetReferencingJamLists(Patch patch)
		{
			return JamLists.Where(jamList => jamList.Patches.Contains(patch)).ToList();
		}

		#endregion Contents

		#region IPatchContainer implementation

		public bool IsFixedSize
		{
			get { return false; }
		}

		public string Name
		{
			get { return "Library"; }
		}

		public FileSystem FileSystem
		{
			get { return DesktopIntegrationManager.Instance.HostEndPoint.FileSystem; }
		}

		public string FolderPath
		{
			get { return AppSettings.Instance.LocalLibFolderPath; }
		}

		public AudioFormat NativeAudioFormat
		{
			get { return Phrase.LibraryAudioFormat; }
		}

		public bool SupportsStopModes
		{
			get { return true; }
		}

		public bool SupportsReversePlayback
		{
			get { return true; }
		}

		/// <summary>
		/// The name, or the name with the first free number after it, so that no two loops share one.
		/// </summary>
		public string GetDuplicatedPatchName(string proposedName)
		{
			var name = proposedName;
			for (int number = 2; Patches.Any(p => p.Name == name); number++)
			{
				name = proposedName + " " + number;
			}
			return name;
		}

		public Patch CreatePatch()
		{
			return new Patch();
		}

		public bool CanCopyPatchesFrom(IPatchContainer source)
		{
			return true;
		}

		/// <summary>
		/// Loops come into the library one at a time, never as a whole list.
		/// </summary>
		public void CopyPatchesFromAsync(IPatchContainer source, Action completionHandler, Action<Exception> errorHandler, Func<string, double, bool> progressCallback)
		{
			throw new NotSupportedException();
		}

		public FileSystemPath GetCurrentPhraseAudioFilePath(Phrase phrase)
		{
			return phrase.AudioFilePath;
		}

		#endregion IPatchContainer implementation

		#region HierarchyMemberBase implementation

		public override Guid ID
		{
			get { return _id; }
			set { _id = value; }
		}

		/// <summary>
		/// The library view model holds the library, also when the library was made anew.
		/// </summary>
		public override IHierarchyMember Parent
		{
			get { return _parent ?? LibraryViewModel.Instance; }
		}

		protected override IEnumerable<IHierarchyMember> Children
		{
			get { return Patches.Cast<IHierarchyMember>().Concat(JamLists); }
		}

		#endregion HierarchyMemberBase implementation
	}
}
