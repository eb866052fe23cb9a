using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Windows;

using Divelements.SandRibbon;
using Divelements.SandRibbon.OfficeXml;

using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

using WaveMSSAsync;

namespace Valvavel.Device.JamMan
{
	public class Phrase : PropertyChangedNotifier, IPhrase, IOwnable<IPatch>
	{
		public const string ClipboardDataFormat = "Valvavel.Device.JamMan.Phrase";
		private const int MaxBeatsPerMeasure = 15;
		private const int MinBeatsPerMeasure = 2;
		private const double MinTempo = 40d;
		private const double MaxTempo = 240d;
		public static readonly string[] ImportableAudioFileExtensions = new string[] { ".wav" };
		public static readonly AudioFormat LibraryAudioFormat = new AudioFormat(2, 44100, 16);
		public static readonly TimeSpan MaxLoopLength = new TimeSpan(0, 10, 0);	// 10 minutes

		private static readonly char[] _invalidPathNameChars = new char[] { '*', '?', '\"', '<', '>', '|' };
		private static readonly char[] _invalidFileNameChars = new char[] { '\\', ':', '*', '?', '\"', '<', '>', '|' };

		private string _originalAudioFileName;
		private int _beatsPerMeasure;
		private TimeSpan _length;
		private RepeatMode _repeatMode;
		private string _description;
		private DateTime _modifiedDate;
		private float _nativeTempo;
		private bool _playReversed;
		private Guid _id;
		private bool _hasAudio;

		private object _syncObject = new object();

		private static string[] sampleAudioFileNames = new string[] {@"/SampleData/Audio/02 Distance.m4a", @"/SampleData/Audio/04 I Guess You're Right.m4a",
			@"/SampleData/Audio/07 OAM's Blues.m4a", @"/SampleData/Audio/Kalimba.mp3" };


		public Phrase()
			: base()
		{
			// These defaults give 4 beats per bar and 120 BPM. A deserialized instance does not
			// get them because this constructor is not called.
			_beatsPerMeasure = 4;
			_nativeTempo = 120;
			_id = Guid.NewGuid();
		}

		public static bool CanImportAudioFile(string fileName)
		{
			return Phrase.ImportableAudioFileExtensions.Any((string validExt) => {
					return String.Compare(Path.GetExtension(fileName), validExt, StringComparison.OrdinalIgnoreCase) == 0;
			});
		}

		[System.Runtime.Serialization.IgnoreDataMember]
		public virtual FileSystemPath AudioFilePath {
			get {
				FileSystemPath path = new FileSystemPath(LibraryViewModel.Instance.LocalLibrary.Model.FileSystem, AppSettings.Instance.LocalLibPhraseDataFolderPath);
				return path.AppendPath(this.ShortAudioFileName);
			}
		}

		[System.Runtime.Serialization.IgnoreDataMember]
		public virtual string ShortAudioFileName {
			get {
				// The file name is derived only from ID, so changing ID points AudioFilePath at a
				// different file. No file is moved when this happens.
				return this.ID.ToString() + ".wav";
			}
		}

		// Make sure to handle the case where object deserialized without calling the regular constructor 
		[OnDeserializing]
		public void OnDeserializing(StreamingContext context) {
			// A deserialized object does not run field initializers, so the lock object has to be
			// recreated here. Without it, ID, Length and ModifiedDate would lock on null.
			_syncObject = new object();
		}

		public virtual Guid ID {
			get {
				lock (_syncObject) {
					return _id; 
				}
			}
			set {
				lock (_syncObject) {
					_id = value;
				}
				OnPropertyChanged("ID");
			}
		}

		public virtual AudioFormat NativeAudioFormat { get { return LibraryAudioFormat; } }

		public string OriginalAudioFileName
		{ 
			get { return _originalAudioFileName; }
			set { 
				// A null value clears the name without any validation. A non-null name must pass
				// the character check and end with one of ImportableAudioFileExtensions, otherwise
				// nothing is stored.
				if (value != null) {
					// Only the path character set is checked, so '\\' and ':' are allowed here
					// even though the message lists them.
					if (value.IndexOfAny(Phrase._invalidPathNameChars) >= 0) {
						throw new ArgumentException("The file name cannot contain any of these characters: " +
							Phrase._invalidFileNameChars.Aggregate(
							"",
							(accumList, nextChar) => {
								// Each character is prepended to the accumulated text, so the list
								// comes out in reverse order with a trailing ", ".
								return nextChar + ", " + accumList;
							}));
					}

					bool valid = false;
					foreach (string validExt in Phrase.ImportableAudioFileExtensions) {
						if (value.EndsWith(validExt, StringComparison.OrdinalIgnoreCase)) {
							_originalAudioFileName = value;
							OnPropertyChanged("OriginalAudioFileName");
							valid = true;
							break;
						}
					}
					if (!valid) {
						throw new ArgumentException("The file extension was not recognized as a valid audio file type");
					}
				}
				else {
					_originalAudioFileName = value;
					OnPropertyChanged("OriginalAudioFileName");					
				}
			}
		}

		public bool HasAudio
		{
			get { return _hasAudio; }
			set { _hasAudio = value; }
		}

		public int BeatsPerMeasure
		{ 
			get { return _beatsPerMeasure; }
			set {
				// The accepted range is 2 to 15 inclusive. Values outside it throw and leave the
				// current value unchanged.
				if (value < MinBeatsPerMeasure || value > MaxBeatsPerMeasure) {
					throw new ArgumentException(String.Format("The value must be between {0:F0} and {1:F0}", MinBeatsPerMeasure, MaxBeatsPerMeasure));
				}

				_beatsPerMeasure = value;
				OnPropertyChanged("BeatsPerMeasure");
			}
		}

		public TimeSpan Length
		{ 
			get {
				lock (_syncObject) {
					return _length; 
				}
			}
			set {
				lock (_syncObject) {
					_length = value;
				}
				OnPropertyChanged("Length");
			}
		}

		public RepeatMode RepeatMode
		{ 
			get { return _repeatMode; }
			set {
				_repeatMode = value;
				OnPropertyChanged("RepeatMode");
			}
		}

		public string Description
		{ 
			get { return _description; }
			set {
				_description = value;
				OnPropertyChanged("Description");
			}
		}

		public DateTime ModifiedDate
		{
			get {
				lock (_syncObject) {
					return _modifiedDate;
				}
			}
			set {
				lock (_syncObject) {
					_modifiedDate = value;
				}
				OnPropertyChanged("ModifiedDate");
			}
		}

		public float NativeTempo
		{ 
			get { return _nativeTempo; }
			set {
				// Zero is accepted as well as the range 40 to 240 inclusive.
				if ((value < MinTempo || value > MaxTempo) && value != 0) {
					throw new ArgumentException(String.Format("The value must be between {0:F0} and {1:F0}", MinTempo, MaxTempo));
				}

				_nativeTempo = value;
				OnPropertyChanged("NativeTempo");
			}
		}

		public bool IsPlaybackReversed
		{ 
			get { return _playReversed; }
			set {
				_playReversed = value;
				OnPropertyChanged("IsPlaybackReversed");
			}
		}

		/// <summary>
		/// Tracks the phrase added/updated/deleted status
		/// </summary>
		[System.Runtime.Serialization.IgnoreDataMember]
		public virtual ModifiedStates ModifiedStatus {
			get {
				// Can't be modified since phrases are readonly once added to patches.
				return ModifiedStates.Unmodified;
			}
			// The status is fixed at Unmodified, so any attempt to set it throws.
			set { throw new NotSupportedException(); }
		}

		#region Asynchronous Methods

		public virtual void IntegrateFromAsync(Phrase source, IntegrationAction action, Action successHandler, Action<Exception> failureHandler)
		{
			lock(SyncObject) {
				// The unique copy actions keep this phrase's own ID and replace it only when it is
				// empty or equal to the source ID, so two library entries never share an audio
				// file name.
				if (action == IntegrationAction.CopyAllAsUnique || action == IntegrationAction.CopyPropertiesAsUnique) {
					EnsureHasValidID();
					if (this.ID == source.ID) {
						this.ID = Guid.NewGuid();		// we need a unique ID for the target
					}
				}
				else {
					this.ID = source.ID;					// always required for Sync; only update version is impacted for Reset.
				}

				this.OriginalAudioFileName = source.OriginalAudioFileName;
			    this.BeatsPerMeasure = source.BeatsPerMeasure;
			    this.ModifiedDate = source.ModifiedDate;
			    this.Description = source.Description;
			    this.IsPlaybackReversed = source.IsPlaybackReversed;
			    this.Length = source.Length;
			    this.NativeTempo = source.NativeTempo;
			    this.RepeatMode = source.RepeatMode;
			    this.HasAudio = source.HasAudio;

				// A default-empty source leaves the target with the empty ID, as Patch does; a unique
				// copy keeps the ID assigned above.
				if (source.ModifiedStatus == ModifiedStates.DefaultEmpty && action != IntegrationAction.CopyAllAsUnique && action != IntegrationAction.CopyPropertiesAsUnique) {
					ID = Guid.Empty;
				}

				// Audio is copied only when the source has audio and either the action copies
				// everything, or the action is selective and the source audio was updated or the
				// source is new. In every other case success is reported without touching any
				// file.
				if (source.HasAudio && 
					((action == IntegrationAction.CopySelectivelyWithAudio && ((source.ModifiedStatus & ModifiedStates.AudioUpdated) == ModifiedStates.AudioUpdated || source.ModifiedStatus == ModifiedStates.New)) || (action == IntegrationAction.CopyAllAsUnique || action == IntegrationAction.CopyAll))) {

				    CopyAudioFrom(source.AudioFilePath, source.NativeAudioFormat, successHandler, failureHandler);
				}
				else {
					successHandler();
				}
			}
		}

		internal void CopyAudioFrom(FileSystemPath sourcePath, AudioFormat sourceFormat, Action successHandler, Action<Exception> failureHandler)
		{
			// Convert iff necessary
			Action<Exception> localFailureHandler = (Exception ex) => {
				// first, attempt to delete the failed target audio file
				FileSystemPath tempPath = this.AudioFilePath;
				tempPath.FileSystem.DeleteFileAsync(this.AudioFilePath.Path, () => { failureHandler(ex); }, (AsyncFileException ex_) => { failureHandler(ex); }, Deployment.Current.Dispatcher);
			};

			// AudioFormat is compared with != here, so whether an equal but distinct instance
			// skips conversion depends on how that type defines equality.
			if (this.NativeAudioFormat != sourceFormat) {
				// convert the audio
				Phrase.ConvertAudioAsync(sourcePath, this.AudioFilePath, this.NativeAudioFormat, () => { HasAudio = true; successHandler(); }, localFailureHandler);
			}
			else {
				// if audio formats are the same, then just copy the audio file directly w/o regard to the formats of either of their audio containers 
				this.AudioFilePath.FileSystem.CreateFolderAsync(this.AudioFilePath.FileSystem.GetFolderPath(this.AudioFilePath.Path), false,
					new Action(() => {
						FileSystem.CopyFileAsync(sourcePath.FileSystem, sourcePath.Path, this.AudioFilePath.FileSystem, this.AudioFilePath.Path, true, new Action(() => { HasAudio = true; successHandler(); }), (AsyncFileException ex) => { localFailureHandler(ex); }, Deployment.Current.Dispatcher);
					}),
					(AsyncFileException ex) => { localFailureHandler(ex); }, Deployment.Current.Dispatcher);
			}
		}

		/// <summary>
		/// File system agnostic method to increase or decrease the relative loudness of a .wav file. 
		/// The source and targer may be anywhere in the File system domain that is supported
		/// </summary>
		/// <remarks>
		/// If the source and target paths are the same, then the implementation will ensure that only one
		/// processing step is executed by SafeNorm.
		/// </remarks>
		/// <param name="sourcePath">A file system path object identifying the input file containined the .wav formatted audio data to process
		/// relative to a file system that stoed.</param>
		/// <param name="targetPath"></param>
		/// <param name="function"></param>
		/// <param name="completionHandler"></param>
		/// <param name="errorHandler"></param>
		public static void LevelAudioAsync(FileSystemPath sourceFilePath, FileSystemPath targetFilePath, LevelFunction function, Action completionHandler, Action<Exception> errorHandler)
		{
			Phrase.ProcessAudioAsync(sourceFilePath, targetFilePath, 
				new AudioProcessOptions {
					LevelFunction = function,
					OutputFormat = null,
					MultiplyCount = 0,
				},
				completionHandler,
				errorHandler);
		}

		/// <summary>
		/// Creates an audio file containing multiple copies of the audio source file
		/// </summary>
		/// <param name="sourcePath"></param>
		/// <param name="targetPath"></param>
		/// <param name="copyCount"></param>
		/// <param name="completionHandler"></param>
		/// <param name="errorHandler"></param>
		public static void MultiplyAudioAsync(FileSystemPath sourceFilePath, FileSystemPath targetFilePath, int copyCount, Action completionHandler, Action<Exception> errorHandler)
		{
			Phrase.ProcessAudioAsync(sourceFilePath, targetFilePath, 
				new AudioProcessOptions {
					LevelFunction = LevelFunction.None,
					OutputFormat = null,
					MultiplyCount = copyCount,
				},
				completionHandler,
				errorHandler);
		}

		/// <summary>
		/// Coverts the audio "container" of the audio file from one format to another while preserving all other properties
		/// </summary>
		/// <param name="sourcePath"></param>
		/// <param name="targetPath"></param>
		/// <param name="targetFormat"></param>
		/// <param name="completionHandler"></param>
		/// <param name="errorHandler"></param>
		public static void ConvertAudioAsync(FileSystemPath sourceFilePath, FileSystemPath targetFilePath, AudioFormat targetFormat, Action completionHandler, Action<Exception> errorHandler)
		{
			Phrase.ProcessAudioAsync(sourceFilePath, targetFilePath, 
				new AudioProcessOptions {
					LevelFunction = LevelFunction.None,
					OutputFormat = targetFormat,
					MultiplyCount = 0,
				},
				completionHandler,
				errorHandler);
		}

		public class AudioProcessOptions
		{
			public AudioFormat OutputFormat { get; set; }
			public LevelFunction LevelFunction { get; set; }
			public int MultiplyCount { get; set; }
		}

		private static void ProcessAudioAsync(FileSystemPath sourcePath, FileSystemPath targetPath, AudioProcessOptions opts, Action successHandler, Action<Exception> failureHandler)
		{
			Action<AsyncFileException> myErrorHandler = (AsyncFileException ex) => { failureHandler(ex); };

			FileSystem localFS = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
			Func<string> createLocalTempWavFileName = () => AppSettings.Instance.CreateLocalTempFileName(".wav");

			// Make sure the parent folder exists
			string targetFolderPath = targetPath.FileSystem.GetFolderPath(targetPath.Path);
			targetPath.FileSystem.CreateFolderAsync(targetFolderPath, false,
				new Action(() => {
					// The tool can only read and write the host's local file system. Any remote
					// source is copied to a local temp file first, and any remote target is
					// written to a local temp file and then moved.
					if (sourcePath.FileSystem == localFS && targetPath.FileSystem == localFS) {
						// trivial case - both source and target on local fs 
						ProcessLocalAudioAsync(sourcePath.Path, targetPath.Path, opts, successHandler, failureHandler);
					}
					else if (sourcePath.FileSystem == localFS) {
						// source is already local, target is remote
						string localTargetFileName = createLocalTempWavFileName();
						ProcessLocalAudioAsync(sourcePath.Path, localTargetFileName, opts, 
							new Action(() => {
								// move the local temp file to the remote targetPath here
								FileSystem.MoveFileAsync(localFS, localTargetFileName, targetPath.FileSystem, targetPath.Path, true, successHandler, myErrorHandler, Deployment.Current.Dispatcher);
							}), failureHandler);
					}
					else if (targetPath.FileSystem == localFS) {
						// target is local, source is remote
						string localTargetFileName = createLocalTempWavFileName();
						//   remote source to local temp
						FileSystem.CopyFileAsync(sourcePath.FileSystem, sourcePath.Path, localFS, localTargetFileName, true, 
							new Action(() => {
								//   process local temp to local target
								ProcessLocalAudioAsync(localTargetFileName, targetPath.Path, opts, 
									new Action(() => {
										//   delete local source temp
										localFS.DeleteFileAsync(localTargetFileName, successHandler, myErrorHandler, Deployment.Current.Dispatcher);
									}), (Exception ex) => { failureHandler(ex); });
							}), myErrorHandler, Deployment.Current.Dispatcher 
						);
					}
					else {
						// source and target remote
						string localSourceFileName = createLocalTempWavFileName();
						// remote source to local temp
						FileSystem.CopyFileAsync(sourcePath.FileSystem, sourcePath.Path, localFS, localSourceFileName, true,  
							new Action(() => {
								//   process local temp to local temp
								string localTargetFileName = createLocalTempWavFileName();
								ProcessLocalAudioAsync(localSourceFileName, localTargetFileName, opts, 
									new Action(() => {
											//   move local target temp to remote target, then delete local source temp
											FileSystem.MoveFileAsync(localFS, localTargetFileName, targetPath.FileSystem, targetPath.Path, true,
												() => localFS.DeleteFileAsync(localSourceFileName, successHandler, myErrorHandler, Deployment.Current.Dispatcher), myErrorHandler, Deployment.Current.Dispatcher);
									}), failureHandler);
							}), myErrorHandler, Deployment.Current.Dispatcher 
						);
						
					}
				}),
				(AsyncFileException ex) => { failureHandler(ex); }, Deployment.Current.Dispatcher
			);
		}

		/// <summary>
		/// Causes the source wav file to be "normalized" by the Norm tool, and then written to a
		/// target wav file of the same data format. This only works on the local file system
		/// </summary>
		/// <param name="path">The local file system path to the source wav file.</param>
		/// <param name="function">Determines the NORM tool switches to use while processing.</param>
		/// <param name="completionHandler"></param>
		/// <param name="errorHandler"></param>
		public static void ProcessLocalAudioAsync(string sourceFileName, string targetFileName, AudioProcessOptions opts, Action completionHandler, Action<Exception> errorHandler)
		{
			Action processAction = () => {
				// Read the current application Path
				string currentAppPath = DesktopIntegrationManager.Instance.HostEndPoint.CurrentAppPath;

				string normCommandPath;
				// The tool path is chosen by matching "Win" in the browser platform string. Any
				// other platform is given the app bundle path.
				string platform = System.Windows.Browser.HtmlPage.BrowserInformation.Platform;			// "MacIntel" or "Win32"
				if(platform.Contains("Win")) {
					normCommandPath = Path.GetDirectoryName(currentAppPath) + @"\Norm.exe";
				}
				else {
					normCommandPath = currentAppPath + @"/Contents/Resources/Norm.app";
				}

				// try and normalize the file using DI
				if (ReferenceEquals(opts.OutputFormat, null)) {
					opts.OutputFormat = new AudioFormat();		// use neutral settings to preserve existing formatting in target file
				}

				string[] normArgs = null;
				if (opts.LevelFunction != LevelFunction.None) {
					// Both branches pass the same base arguments. Only the level branch appends
					// either "-n -0.3" or "-s" with "-3" or "-6", so any LevelFunction other than
					// Normalize or Attenuate3dB is sent as -6.
					List<string> args = new List<string>(16);	// maximum length of args array
					args.AddRange( new string[] {
							String.Format(@"""{0}""", sourceFileName),			// wrap absolute file path in quotes to escape '%20' style characters
							String.Format(@"""{0}""", targetFileName),
							"-c", opts.OutputFormat.ChannelCount.ToString(),
							"-b", opts.OutputFormat.BitsPerSample.ToString(),
							"-r", opts.OutputFormat.SampleRate.ToString(),
							"-m", opts.MultiplyCount.ToString()
						});

					if (opts.LevelFunction == LevelFunction.Normalize) {
						args.Add("-n");
						args.Add("-0.3");			// keep headroom for digital add ops (~3 bits)
					}
					else {
						args.Add("-s");
						args.Add(opts.LevelFunction == LevelFunction.Attenuate3dB ? "-3" : "-6");
					}
					normArgs = args.ToArray();
				}
				else {		// Multiply only (no normalization or attenuation)
					normArgs = new string[] {
							String.Format(@"""{0}""", sourceFileName),			// wrap absolute file path in quotes to escape '%20' style characters
							String.Format(@"""{0}""", targetFileName),
							"-c", opts.OutputFormat.ChannelCount.ToString(),
							"-b", opts.OutputFormat.BitsPerSample.ToString(),
							"-r", opts.OutputFormat.SampleRate.ToString(),
							"-m", opts.MultiplyCount.ToString()
						};
				}	

				HostEndPoint hostEndPoint = DesktopIntegrationManager.Instance.HostEndPoint;
				long sharedProcessHandle = 0;
				EventHandler<ProcessTerminatedEventArgs> processTerminatedHandler = null;
				// The handler is attached before LaunchProcessAsync so a termination event raised
				// right after launch is not missed. It matches on the shared handle because
				// ProcessTerminated is raised for every process the host runs, and it detaches
				// itself so the completion or error handler fires only once.
				processTerminatedHandler = (sender, args) => {
					if (args.Handle == sharedProcessHandle) {
						hostEndPoint.ProcessTerminated -= processTerminatedHandler;
						if (args.ExitCode == 0)	completionHandler();
						else errorHandler(new Exception("An error (" + args.ExitCode + ") occurred during audio processing"));
					}
				};
				hostEndPoint.ProcessTerminated += processTerminatedHandler;
				hostEndPoint.LaunchProcessAsync(normCommandPath, normArgs, false, 
					(long processHandle) => {
						sharedProcessHandle = processHandle;
						// A zero handle means the tool was not started, so no termination event
						// will follow. The handler is detached here and completion is reported
						// directly.
						if (processHandle == 0) {
							// file already in normalized state (no change necessary) and did not launch norm
							hostEndPoint.ProcessTerminated -= processTerminatedHandler;
							completionHandler();
						}
					}, ex => { hostEndPoint.ProcessTerminated -= processTerminatedHandler; errorHandler(ex); }, Deployment.Current.Dispatcher);
			};

			// before executing norm we must first check the length of the source audio to verify that the target length
			// will not exceed a maximum limit
			FileSystemPath sourcePath = new FileSystemPath(DesktopIntegrationManager.Instance.HostEndPoint.FileSystem, sourceFileName);
			Phrase.CalcAudioLengthAsync(sourcePath,
				new Action<TimeSpan>((TimeSpan duration) => {
					// The check scales the source duration by MultiplyCount + 1, treating the
					// output as the source repeated MultiplyCount extra times. With a 3-minute
					// source and MultiplyCount 3 the result would be 12 minutes, which exceeds the
					// 10-minute MaxLoopLength and is rejected before the tool is ever launched.
					if (duration.Ticks * (opts.MultiplyCount + 1) > Phrase.MaxLoopLength.Ticks) {
						errorHandler(new Exception("The resulting loop length would exceed the maximum allowable length of " + Phrase.MaxLoopLength.TotalMinutes + " minutes"));
					}
					else {
						processAction();
					}
				}),
				errorHandler);

		}

		public void UpdateLengthFromAudioAsync(Action successHandler, Action<Exception> errorHandler)
		{
			Phrase.CalcAudioLengthAsync(AudioFilePath, (TimeSpan length) => { Length = length; successHandler(); }, errorHandler);
		}

		public static void CalcAudioLengthAsync(FileSystemPath filePath, Action<TimeSpan> successHandler, Action<Exception> errorHandler)
		{
			// using whole file stream approach, but a streaming alternative may be far more memory efficient
			Action<AsyncFileStream, TimeSpan, Exception> wavParseCleanup = (stream, duration, ex) => {
				stream.Close(
					(stream_) => {
						if (ex == null) {
							successHandler(duration);
						}
						else {
							errorHandler(ex);
						}
					},
					(stream_, ex_) => { errorHandler(ex ?? ex_); },
					Deployment.Current.Dispatcher);
			};

			filePath.FileSystem.OpenFileAsync(filePath.Path, FileAccess.Read, Valvavel.WebApp.Framework.Greenglass.FileMode.Extant,
				new Action<AsyncFileStream>((AsyncFileStream stream) => {
					WavParser parser = new WavParser(stream);
					parser.InitFromStreamAsync(() => {
						// WavParser internal state is now initialized
						parser.ParseWaveHeaderAsync(
							() => { wavParseCleanup(stream, new TimeSpan(parser.Duration), null); }, 
							(Exception ex) => { wavParseCleanup(stream, TimeSpan.MinValue, ex); }
						);
						

					}, (Exception ex) => {
						wavParseCleanup(stream, TimeSpan.MinValue, ex);
					});
				}),
				(AsyncFileException ex) => { errorHandler(ex); }, Deployment.Current.Dispatcher);
		}

		public static IEnumerable<string> SampleAudioFilePaths
		{
			get { return sampleAudioFileNames; }
		}

		#endregion Asynchronous Methods

		#region private helpers

		protected object SyncObject
		{
			get { return _syncObject; } 
		}

		protected void EnsureHasValidID() {
			// An empty ID is the marker of a default-empty phrase set in IntegrateFromAsync, so a
			// fresh ID is assigned only when one is empty.
			if (this.ID == Guid.Empty) {
				this.ID = Guid.NewGuid();
			}
		}
		#endregion private helpers

		#region IOwnable Members

		IPatch IOwnable<IPatch>.Owner { get; set; }

		/// <summary>
		/// Provides a strongly typed .NET object reference to the owner type.
		/// </summary>
		public Patch Owner { get { return (Patch)((IOwnable<IPatch>)this).Owner; } }

		#endregion
	}
}
