/*
 * Models one phrase slot of a patch as the device stores it: a folder named Phrase plus a letter,
 * holding phrase.xml settings and phrase.wav audio. LoadPhraseAsync reads the XML through
 * LoadPhraseSettingsAsync and LoadFromDeviceXml, then checks the WAV for presence and length.
 * TrySaveSettingsAsync creates the folder and writes the output of SaveAsDeviceXml. Each
 * asynchronous step chains callbacks on the current dispatcher and reports through the caller's
 * success or failure handler. A dirty flag set by property changes tracks unsaved edits and
 * spreads to the owning patch.
 */
using System;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using System.Xml.Linq;
using System.Windows;
using Valvavel.WebApp.Framework.Greenglass;
using System.Runtime.Serialization;
using FileMode = Valvavel.WebApp.Framework.Greenglass.FileMode;

namespace Valvavel.Device.JamMan
{
    public class JamManPhrase : Phrase
    {
        private const string DeviceFolderBaseName = "Phrase";
        public const string DeviceAudioFileName = "phrase.wav";
        public const string DeviceSettingsFileName = "phrase.xml";
        public const string DeviceXmlNamespace = "http://schemas.velmevik.com/JamMan/Phrase";

        public JamManPhrase()
        {
        }

        /// <summary>
        /// Resets the flag without raising DirtyStatusChanged, so a freshly deserialized phrase
        /// starts clean.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            _dirty = false;
        }

        internal JamManPatch OwnerPatch
        {
            get { return _ownerPatch; }
            set { _ownerPatch = value; }
        }

        /// <summary>
        /// Assigning a non-empty Guid moves a DefaultEmpty phrase to Unmodified; assigning
        /// Guid.Empty leaves the status alone.
        /// </summary>
        public override Guid ID
        {
            get { return base.ID; }
            set
            {
                base.ID = value;
                if (ModifiedStatus == ModifiedStates.DefaultEmpty && value != Guid.Empty)
                {
                    _modifiedStatus = ModifiedStates.Unmodified;
                }
            }
        }

        /// <summary>
        /// Raises DirtyStatusChanged only when the flag was actually set; unlike the Dirty setter,
        /// it never touches the owner patch.
        /// </summary>
        public void ClearDirtyStatus()
        {
            if (_dirty)
            {
                _dirty = false;
                OnDirtyStatusChanged();
            }
        }

        /// <summary>
        /// Indicates whether the phrase has or lacks unsaved changes since the last save
        /// </summary>
        [IgnoreDataMember]
        public bool Dirty
        {
            get { return _dirty; }
            // Acts only on a real change; becoming dirty also marks the owner patch dirty if it is
            // not already, while becoming clean never clears the patch.
            internal set
            {
                if (value != _dirty)
                {
                    _dirty = value;
                    OnDirtyStatusChanged();

                    if (value && _ownerPatch != null && !_ownerPatch.Dirty)
                    {
                        _ownerPatch.SetDirty(true, false);
                    }
                }
            }
        }

        [IgnoreDataMember]
        public FileSystemPath FolderPath
        {
            // Derives the folder from this phrase's position in the owner patch, so an owner patch
            // is required; index 0 gives "PhraseA" and index 2 gives "PhraseC" under the patch
            // folder.
            get
            {
                int phraseIndex = _ownerPatch.Phrases.IndexOf(this);
                // A phrase missing from its owner's list has no folder, so this fails rather than
                // producing a letter before 'A'.
                if (phraseIndex < 0)
                {
                    throw new InvalidOperationException("The phrase is not contained in the patch");
                }

                char phraseLetter = (char)('A' + phraseIndex);

                string folderName = DeviceFolderBaseName + phraseLetter;

                string folderPath = _ownerPatch.FolderPath.FileSystem.CombinePaths(_ownerPatch.FolderPath.Path, folderName);

                return new FileSystemPath(_ownerPatch.FolderPath.FileSystem, folderPath);
            }
        }

        [IgnoreDataMember]
        public FileSystemPath SettingsFilePath
        {
            get { return FolderPath.AppendPath(DeviceSettingsFileName); }
        }

        [IgnoreDataMember]
        public override FileSystemPath AudioFilePath
        {
            get { return FolderPath.AppendPath(DeviceAudioFileName); }
        }

        [IgnoreDataMember]
        public override AudioFormat NativeAudioFormat
        {
            // Taken from the bank that owns the patch, so it needs both ownership links to be set.
            get { return OwnerPatch.Owner.NativeAudioFormat; }
        }

        public Guid AncestorID
        {
            get { return _ancestorID; }
            // Raises PropertyChanged on every assignment, even an unchanged one, which through
            // OnPropertyChanged marks the phrase dirty.
            set
            {
                _ancestorID = value;
                OnPropertyChanged("AncestorID");
            }
        }

        public ModifiedStates ModifiedStatusInternal
        {
            get { return ModifiedStatus; }
            set { ModifiedStatus = value; }
        }

        public override ModifiedStates ModifiedStatus
        {
            get { return _modifiedStatus; }
            // Runs under SyncObject and only acts on a real change; the lockout stops this
            // notification from marking the phrase dirty, and the finally block clears it even if
            // a handler throws.
            set
            {
                lock (this.SyncObject)
                {
                    if (_modifiedStatus != value)
                    {
                        _modifiedStatus = value;
                        try
                        {
                            _dirtyLockout = true;
                            OnPropertyChanged("ModifiedStatus");
                        }
                        finally
                        {
                            _dirtyLockout = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Required elements are BeatsPerMeasure, BeatsPerMinute, IsLoop, SettingsVersion,
        /// AudioVersion and ID; only IsReversed may be absent. A missing required element or bad
        /// value is wrapped in a generic Exception, but malformed XML fails in Parse before the try
        /// and is not wrapped.
        /// </summary>
        public static JamManPhrase LoadFromDeviceXml(string xmlData)
        {
            XDocument doc = XDocument.Parse(xmlData);
            XNamespace ns = DeviceXmlNamespace;
            JamManPhrase newPhrase = new JamManPhrase();
            try
            {
                XElement element;

                XElement parentElement = doc.Element(ns + "JamManPhrase");

                element = parentElement.Element(ns + "BeatsPerMeasure");
                newPhrase.BeatsPerMeasure = Int32.Parse(element.Value, CultureInfo.InvariantCulture);

                element = parentElement.Element(ns + "BeatsPerMinute");
                newPhrase.NativeTempo = float.Parse(element.Value, CultureInfo.InvariantCulture);

                element = parentElement.Element(ns + "IsReversed");
                if (element != null)
                {
                    // Any positive number means reversed, so "2" counts the same as "1".
                    newPhrase.IsPlaybackReversed = (Int32.Parse(element.Value, CultureInfo.InvariantCulture) > 0);
                }

                element = parentElement.Element(ns + "IsLoop");
                // Enum.Parse ignoring case accepts a member name or a numeric string such as the
                // "1" or "0" that SaveAsDeviceXml writes.
                newPhrase.RepeatMode = (RepeatMode)Enum.Parse(typeof(RepeatMode), element.Value, true);

                // The two version counters combine as flags: both positive gives
                // UnmodifiedWithSettings and ModifiedAudio together, and both zero gives New.
                ModifiedStates modifiedStatus = ModifiedStates.DefaultEmpty;
                element = parentElement.Element(ns + "SettingsVersion");
                if (Int32.Parse(element.Value, CultureInfo.InvariantCulture) > 0)
                {
                    modifiedStatus |= ModifiedStates.UnmodifiedWithSettings;
                }
                element = parentElement.Element(ns + "AudioVersion");
                if (Int32.Parse(element.Value, CultureInfo.InvariantCulture) > 0)
                {
                    modifiedStatus |= ModifiedStates.ModifiedAudio;
                }
                if (modifiedStatus == ModifiedStates.DefaultEmpty)
                {
                    modifiedStatus = ModifiedStates.New;
                }

                element = parentElement.Element(ns + "ID");
                // Set before ModifiedStatus because the ID setter may move the status to
                // Unmodified; the assignment below then overrides it with the parsed value.
                newPhrase.ID = new Guid(element.Value);

                newPhrase.OriginalAudioFileName = DeviceAudioFileName;
                newPhrase.ModifiedStatus = modifiedStatus;
            }
            catch (Exception ex)
            {
                throw new Exception("The phrase settings file is not formatted correctly", ex);
            }

            // Clears any dirty flag raised by the property assignments above, so a newly loaded
            // phrase reports no unsaved changes.
            newPhrase.Dirty = false;

            return newPhrase;
        }

        public string SaveAsDeviceXml()
        {
            // The owner must be a JamManBank, or the cast throws; the bank decides whether
            // IsReversed is written.
            JamManBank bank = (JamManBank)OwnerPatch.Owner;

            XNamespace ns = DeviceXmlNamespace;
            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(ns + "JamManPhrase",
                    new XElement(ns + "BeatsPerMeasure", this.BeatsPerMeasure.ToString(CultureInfo.InvariantCulture)), 
                    new XElement(ns + "BeatsPerMinute", this.NativeTempo.ToString(CultureInfo.InvariantCulture)), 
                    bank.SupportsReversePlayback ? new XElement(ns + "IsReversed", IsPlaybackReversed ? 1 : 0) : null,
                    new XElement(ns + "IsLoop", (RepeatMode == RepeatMode.Loop ? 1 : 0).ToString(CultureInfo.InvariantCulture)),
                    new XElement(ns + "SettingsVersion", (0).ToString(CultureInfo.InvariantCulture)),
                    new XElement(ns + "AudioVersion", (0).ToString(CultureInfo.InvariantCulture)),
                    new XElement(ns + "ID", ID.ToString())
                )
            );

            return doc.SaveAsString(SaveOptions.None);
        }

        public static void LoadPhraseAsync(FileSystemPath folderPath, Action<Phrase, int> successHandler, Action<Exception> failureHandler)
        {
            if (successHandler == null)
            {
                throw new ArgumentNullException("successHandler");
            }
            if (failureHandler == null)
            {
                throw new ArgumentNullException("failureHandler");
            }

            // Takes the character second from the end, so the path is expected to end with the
            // letter and one trailing character; for example ".../PhraseB/" gives 'B' and index 1.
            char phraseLetter = folderPath.Path[folderPath.Path.Length - 2];
            int phraseIndex = phraseLetter - 'A';

            FileSystemPath phraseSettingsPath = folderPath.AppendPath(DeviceSettingsFileName);

            // Settings are loaded first; only then is the audio file checked, and the success
            // handler receives the phrase with its index, after the length is known when audio
            // exists.
            LoadPhraseSettingsAsync(
                phraseSettingsPath,
                (phrase) => {
                    FileSystemPath audioFilePath = folderPath.AppendPath(DeviceAudioFileName);
                    audioFilePath.FileSystem.GetFileInfoAsync(
                        audioFilePath.Path,
                        (file) =>
                        {
                            if (file.Exists)
                            {
                                phrase.HasAudio = true;
                                Phrase.CalcAudioLengthAsync(
                                    audioFilePath,
                                    (length) => {
                                        phrase.Length = length;
                                        successHandler(phrase, phraseIndex);
                                    },
                                    failureHandler
                                );
                            }
                            else
                            {
                                // With no WAV file the phrase keeps its default HasAudio and
                                // Length.
                                successHandler(phrase, phraseIndex);
                            }
                        },
                        (ex) => failureHandler(ex),
                        Deployment.Current.Dispatcher
                    );
                },
                failureHandler
            );
        }

        private static void LoadPhraseSettingsAsync(FileSystemPath filePath, Action<Phrase> successHandler, Action<Exception> failureHandler)
        {
            if (successHandler == null)
            {
                throw new ArgumentNullException("successHandler");
            }
            if (failureHandler == null)
            {
                throw new ArgumentNullException("failureHandler");
            }

            filePath.FileSystem.OpenFileAsync(
                filePath.Path,
                FileAccess.Read,
                FileMode.OpenExisting,
                (fileStream) =>
                {
                    // The buffer is sized to the file length and filled in a single read.
                    MemoryStream xmlStream = new MemoryStream((int)fileStream.Length);
                    fileStream.Read(
                        xmlStream.GetBuffer(),
                        0,
                        xmlStream.Capacity,
                        (fileStream_, buffer, offset, count) =>
                        {
                            try
                            {
                                string xmlData = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                                JamManPhrase phrase = LoadFromDeviceXml(xmlData);
                                // The stream is closed before success is reported, so the caller
                                // gets the phrase only once the file handle is released.
                                fileStream.Close(
                                    (fileStream__) => successHandler(phrase),
                                    (fileStream__, ex) => failureHandler(ex),
                                    Deployment.Current.Dispatcher
                                );
                            }
                            catch (Exception recentException)
                            {
                                // The parse error is reported whether or not closing succeeds, so
                                // the original exception is never replaced by a close failure.
                                fileStream.Close(
                                    (fileStream__) => failureHandler(recentException),
                                    (fileStream__, ex) => failureHandler(recentException),
                                    Deployment.Current.Dispatcher
                                );
                            }
                        },
                        (fileStream_, ex) => fileStream.Close((fileStream__) => failureHandler(ex), (fileStream__, ex_) => failureHandler(ex),Deployment.Current.Dispatcher),
                        Deployment.Current.Dispatcher
                    );
                },
                (ex) => failureHandler(ex),
                Deployment.Current.Dispatcher
            );
        }

        public void TrySaveSettingsAsync(Action successHandler, Action<Exception> failureHandler)
        {
            // A phrase without both an owner patch and a bank cannot resolve its folder, so it is
            // rejected before any file work.
            if (!HasCompleteOwnerAncestry)
            {
                throw new InvalidOperationException("Ownership ancestry must be valid upon entry");
            }
            if (successHandler == null)
            {
                throw new ArgumentNullException("successHandler");
            }
            if (failureHandler == null)
            {
                throw new ArgumentNullException("failureHandler");
            }

            if (!HasCompleteOwnerAncestry)
            {
                return;
            }

            // The folder is created first, and the settings file is opened only after that
            // succeeds.
            FileSystemPath folderPath = FolderPath;
            folderPath.FileSystem.CreateFolderAsync(
                FolderPath.Path,
                false,
                () =>
                {
                    // Ownership is checked again after the folder is created; if it was lost
                    // meanwhile, the method returns without calling either handler.
                    if (!HasCompleteOwnerAncestry)
                    {
                        return;
                    }

                    FileSystemPath filePath = SettingsFilePath;
                    filePath.FileSystem.OpenFileAsync(
                        SettingsFilePath.Path,
                        FileAccess.Write,
                        FileMode.CreateNew,
                        (fileStream) =>
                        {
                            // The XML is built only once the file is open, so it reflects the
                            // phrase's state at that moment.
                            string xmlString = SaveAsDeviceXml();
                            byte[] xmlBytes = Encoding.UTF8.GetBytes(xmlString);
                            fileStream.Write(
                                xmlBytes,
                                0,
                                xmlBytes.Length,
                                (fileStream_, count) => fileStream_.Close(
                                    (fileStream__) => successHandler(),
                                    (fileStream__, ex) => failureHandler(ex),
                                    Deployment.Current.Dispatcher
                                ),
                                (fileStream_, ex) => fileStream_.Close(
                                    (fileStream__) => failureHandler(ex),
                                    (fileStream__, ex_) => failureHandler(ex),
                                    Deployment.Current.Dispatcher
                                ),
                                Deployment.Current.Dispatcher
                            );
                        },
                        (ex) => failureHandler(ex),
                        Deployment.Current.Dispatcher
                    );
                },
                (ex) => failureHandler(ex),
                Deployment.Current.Dispatcher
            );
        }

        public override void IntegrateFromAsync(Phrase source, IntegrationAction action, Action successHandler, Action<Exception> failureHandler)
        {
            // Under SyncObject, a JamManPhrase source passes its modified status along unless the
            // action is CopyAllAsUnique, which keeps this phrase's own status.
            lock (SyncObject)
            {
                JamManPhrase jamManPhrase = source as JamManPhrase;
                if (jamManPhrase != null && action != IntegrationAction.CopyAllAsUnique)
                {
                    this.ModifiedStatus = jamManPhrase.ModifiedStatus;
                }

                base.IntegrateFromAsync(
                    source,
                    action,
                    () => {
                        // After base integration, a phrase with both ownership links is also saved
                        // to the device, and success waits for that save; without them success is
                        // reported at once.
                        if (this.OwnerPatch != null && this.OwnerPatch.Owner != null)
                        {
                            this.TrySaveSettingsAsync(successHandler, failureHandler);
                        }
                        else
                        {
                            successHandler();
                        }
                    },
                    failureHandler
                );
            }
        }

        private bool HasCompleteOwnerAncestry
        {
            get { return (OwnerPatch != null && OwnerPatch.Owner != null); }
        }

        /// <summary>
        /// Every change notification marks the phrase dirty unless it happens inside the
        /// ModifiedStatus lockout.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if (!_dirtyLockout)
            {
                Dirty = true;
            }
        }

        public event EventHandler DirtyStatusChanged;
        protected void OnDirtyStatusChanged()
        {
            if (DirtyStatusChanged != null)
            {
                DirtyStatusChanged(this, EventArgs.Empty);
            }
        }

        private Guid _ancestorID;

        private ModifiedStates _modifiedStatus;

        private bool _dirty;
        /// <summary>
        /// True only while ModifiedStatus raises its notification, so status changes do not count
        /// as unsaved edits.
        /// </summary>
        private bool _dirtyLockout;

        private JamManPatch _ownerPatch;
    }
}
