/*
 * Wraps a Phrase model for binding and playback. Reads pass straight through to the model, while
 * writes go through a shared command action that sets the named property on it. Model change
 * notifications are re-raised from this object through a weak listener. Each command-routed write
 * also marks a JamManPhrase as settings-modified unless its name is already flagged. Play opens
 * the phrase's audio file asynchronously, feeds it as a wave stream source to a caller-supplied
 * MediaElement, and detaches handlers, source and stream when playback ends, stops or fails.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
    public class PhraseViewModel : PropertyChangedNotifier, IPhrase, IOwnable<IPatch>
    {
        private Phrase _model;

        private MediaElement _mediaElement;

        /// <summary>
        /// Static, so every instance executes the same setter action, built from the
        /// SetPhraseProperty command.
        /// </summary>
        private static PropertySetterAction<IPhrase> _propertySetterAction;

        public PhraseViewModel(Phrase model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            // Only the first constructed instance creates the action; later ones reuse it.
            if (_propertySetterAction == null)
            {
                _propertySetterAction =
                    new PropertySetterAction<IPhrase>(
                        AppCommands.GetCommand(LibraryCommandNames.SetPhraseProperty));
            }

            _model = model;

            // The model's event is subscribed to the listener's OnEvent rather than to a handler
            // on this instance, and the static _model_PropertyChanged is what finally receives the
            // instance.
            var forward = new WeakEventListener<PhraseViewModel, Phrase, PropertyChangedEventArgs>(this, _model);
            _model.PropertyChanged += forward.OnEvent;
            forward.OnEventAction = _model_PropertyChanged;
        }

        public Phrase Model
        {
            get { return _model; }
        }

        public string OriginalAudioFileName
        {
            get { return _model.OriginalAudioFileName; }
            set 
            { 
                SetPropertyAsCommand("OriginalAudioFileName", value); 
            }
        }

        public int BeatsPerMeasure
        {
            get { return _model.BeatsPerMeasure; }
            set
            { 
                SetPropertyAsCommand("BeatsPerMeasure", value); 
            }
        }

        public TimeSpan Length
        {
            get { return _model.Length; }
            // Length cannot be set through the view model; every assignment throws.
            set { throw new InvalidOperationException(); }
        }

        public RepeatMode RepeatMode
        {
            get { return _model.RepeatMode; }
            set 
            { 
                SetPropertyAsCommand("RepeatMode", value); 
            }
        }

        public string Description
        {
            get { return _model.Description; }
            set 
            {
                SetPropertyAsCommand("Description", value); 
            }
        }

        public DateTime ModifiedDate
        {
            get { return _model.ModifiedDate; }
            set
            {
                SetPropertyAsCommand("ModifiedDate", value); 
            }
        }

        public float NativeTempo
        {
            get { return _model.NativeTempo; }
            set 
            {
                SetPropertyAsCommand("NativeTempo", value); 
            }
        }

        public bool IsPlaybackReversed
        {
            get { return _model.IsPlaybackReversed; }
            set
            { 
                SetPropertyAsCommand("IsPlaybackReversed", value); 
            }
        }

        public ModifiedStates ModifiedStatus
        {
            get { return _model.ModifiedStatus; }
        }


        //--------------------------
        // Play an Audio file
        //--------------------------

        public void Play(MediaElement mediaElement)
        {
            if (mediaElement == null)
            {
                throw new ArgumentNullException();
            }

            // The handlers below read this field when they run, not the mediaElement argument.
            _mediaElement = mediaElement; 

            // Wave Media Stream Source-------------------
            //
            WaveMSSAsync.WaveMediaStreamSource waveSource = null;

            // Declared as null first so cleanupMedia can capture these variables and unsubscribe
            // the handlers assigned to them below.
            RoutedEventHandler mediaEnded = null;
            RoutedEventHandler mediaStateChanged = null;
            EventHandler<ExceptionRoutedEventArgs> mediaFailed = null;

            // Shared teardown for the end, stop and failure paths: rewinds, detaches all three
            // handlers, clears Source and disposes the wave source.
            var cleanupMedia = new Action(delegate
            {
                _mediaElement.Position = TimeSpan.Zero;

                _mediaElement.MediaFailed -= mediaFailed;
                _mediaElement.CurrentStateChanged -= mediaStateChanged;
                _mediaElement.MediaEnded -= mediaEnded;
                _mediaElement.Source = null;

                CloseMediaAsync(waveSource);
            });

            mediaEnded = delegate(object sender, RoutedEventArgs args)
            {
                cleanupMedia();
            };

            mediaStateChanged = delegate(object sender, RoutedEventArgs args)
            {
                // Only the Stopped state triggers cleanup; other state changes pass without
                // effect.
                if (_mediaElement.CurrentState == MediaElementState.Stopped)
                {
                    cleanupMedia();
                }
            };

            // Cleanup runs before the message box is shown.
            mediaFailed = delegate(object sender, ExceptionRoutedEventArgs args)
            {
                cleanupMedia();

                MessageBox.Show("The media could not be opened for playback", "Playback Failed", MessageBoxButton.OK);
            };

            FileSystemPath audioPathObj = _model.AudioFilePath;

            // On success the callback builds the wave source and starts playback; on failure it
            // stops the element, clears Source and shows the exception text. Both callbacks are
            // handed the current deployment's dispatcher.
            audioPathObj.FileSystem.OpenFileAsync(
              audioPathObj.Path,
              System.IO.FileAccess.Read,
              FileMode.Open,
              delegate(AsyncFileStream sourceStream)
              {
                  waveSource = new WaveMSSAsync.WaveMediaStreamSource(sourceStream);
                  _mediaElement.SetSource(waveSource);

                  // Handlers are attached after SetSource and just before Play, so cleanup only
                  // ever detaches handlers that were added here.
                  _mediaElement.MediaEnded += mediaEnded;
                  _mediaElement.MediaFailed += mediaFailed;
                  _mediaElement.CurrentStateChanged += mediaStateChanged;
                  _mediaElement.Play();
              },
              delegate(AsyncFileException ex)
              {
                  _mediaElement.Stop();
                  _mediaElement.Source = null;
                  MessageBox.Show(ex.Message);
              },
              Deployment.Current.Dispatcher);
        }

        private void CloseMediaAsync(WaveMSSAsync.WaveMediaStreamSource mediaSource)
        {
            mediaSource.Dispose();
        }


        #region Support

        /// <summary>
        /// Applies the value to the model through the shared action, then updates the modified
        /// flags.
        /// </summary>
        private void SetPropertyAsCommand(string name, object value)
        {
            _propertySetterAction.Execute(_model, name, value);

            // For deciding later to SpeedSave (and avoid a lot of messages asking about what to
            // do with modified phrase files).....
            //
            var jamManPhrase = _model as JamManPhrase;
            if (jamManPhrase != null)
            {
                // ModifiedStates is tested as a bit set. If NameModified is set, the status is
                // left alone; otherwise it is replaced outright by SettingsModified, so a status
                // of None becomes SettingsModified.
                if ((jamManPhrase.ModifiedStatus & ModifiedStates.NameModified) != ModifiedStates.NameModified)
                {
                    jamManPhrase.ModifiedStatus = ModifiedStates.SettingsModified;
                }
            }
        }

        #endregion

        #region Implementation of ICommandContainer

        /// <summary>
        /// Gets the <see cref="ICommandAction"/> instances supported 
        /// by this object.
        /// </summary>
        /// <value>
        /// The supported <see cref="ICommandAction"/> instances.
        /// </value>
        public System.Collections.Generic.IEnumerable<ICommandAction> Actions
        {
            get
            {
                // Yields exactly one action, the shared property setter.
                yield return _propertySetterAction;
            }
        }

        #endregion

        #region Implementation of IOwnable<IPatch>

        /// <summary>
        /// Implemented explicitly; both reading and assigning Owner throw NotSupportedException.
        /// </summary>
        IPatch IOwnable<IPatch>.Owner
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        /// <summary>
        /// Static so the weak listener can pass in the instance. The model's event arguments are
        /// forwarded unchanged, so bound property names match the model's.
        /// </summary>
        private static void _model_PropertyChanged(PhraseViewModel instance, object sender, PropertyChangedEventArgs e)
        {
            instance.OnPropertyChanged(e);
        }
    }
}
