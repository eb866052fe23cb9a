/*
 * Presents a single Patch to the view. Reads are forwarded to the model, and edits go through a
 * shared command action, after which a JamManPatch is marked as settings-modified. The model's
 * phrases are mirrored into PhraseViewModel wrappers. Change events from the model and from the
 * owning container reach static handlers through WeakEventListener objects, and those handlers
 * raise notifications for the properties derived from them. Play attaches the view model to a
 * MediaElement, and it follows that element's state until the element stops so the transport
 * button and image stay current.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Valvavel.WebApp.Framework;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Valvavel.Device.JamMan
{
	public class PatchViewModel : PropertyChangedNotifier, IPatch, ICommandTarget
	{
		private Patch _model;
		private PatchContainerViewModel _owner;
		/// <summary>
		/// Built from model.Phrases with a wrapper factory that casts each item to Phrase, so the
		/// model's phrases must be Phrase instances.
		/// </summary>
		private MirroringObservableCollection<IPhrase, IPhrase> _phraseViewModels;
		
		public PatchViewModel( PatchContainerViewModel owner, Patch model )
		{
			_owner = owner;			
			_model = model;
			// The handlers are static and take the view model as their first argument, so each
			// subscription goes through a WeakEventListener and not a delegate bound to this
			// instance.
			var modelListener = new WeakEventListener<PatchViewModel, Patch, PropertyChangedEventArgs>(this, _model);
			_model.PropertyChanged += modelListener.OnEvent;
			modelListener.OnEventAction = _model_PropertyChanged;
			_phraseViewModels = new MirroringObservableCollection<IPhrase, IPhrase>(model.Phrases, phrase => new PhraseViewModel((Phrase)phrase));

			// A change of current patch affects both the visibility and the image of the transport
			// button, so both are refreshed in _owner_CurrentPatchChanged.
			var currentPatchListener = new WeakEventListener<PatchViewModel, PatchContainerViewModel, EventArgs>(this, _owner);
			_owner.CurrentPatchChanged += currentPatchListener.OnEvent;
			currentPatchListener.OnEventAction = _owner_CurrentPatchChanged;

			var viewFocusListener = new WeakEventListener<PatchViewModel, PatchContainerViewModel, EventArgs>(this, _owner);
			_owner.ViewFocusChanged += viewFocusListener.OnEvent;
			viewFocusListener.OnEventAction = _owner_ViewFocusChanged;
		}

		#region Passthrough properties

		public Patch Model { get { return _model; } }
		/// <summary>
		/// One-based location number that corresponds to the patch button number on the JamMan
		/// </summary>
		public int LocationNumber { get { return this.LogicalIndex + 1; } }

		/// <summary>
		/// The original position of this patch, zero-based (e.g. 0 for patch 0, 1 for patch 1)
		/// </summary>
		public int LogicalIndex { get { return _owner.PatchViewModels.IndexOf(this); } }

		/// <summary>
		/// The view position of this patch, zero-based (e.g. 0 for first patch, 1 for second patch). 
		/// This may be different than the physical/logical index of the patch in the container.
		/// </summary>
		public int ViewSortIndex { get { return _owner.ViewPatches.IndexOf(this); } }

		public ModifiedStates ShallowModifiedStatus { get { return _model.ShallowModifiedStatus; } }
		public ModifiedStates DeepModifiedStatus { get { return _model.DeepModifiedStatus; } }

		/// <summary>
		/// Determines if the audio on this patch can be played.
		/// </summary>
		public bool CanPlay
		{
			// Only the first phrase is checked, because Play plays only Phrases[0].
			get { return Phrases.Count > 0 && Phrases[0].Length > TimeSpan.Zero; }
		}

		/// <summary>
		/// Call this only when CanPlay is true, since it indexes Phrases[0] and casts it to
		/// PhraseViewModel.
		/// </summary>
		public void Play( MediaElement mediaElement )
		{
			((PhraseViewModel)Phrases[0]).Play( mediaElement );
			// The element can be shared between patches, so the Tag records which patch owns it,
			// and IsPlaying compares the Tag with this.
			mediaElement.Tag = this;
			// If the same element is passed again, the handler is removed and then added, so there
			// is still only one subscription.
			if (_mediaElement != null)
				_mediaElement.CurrentStateChanged -= _mediaElement_CurrentStateChanged;
			_mediaElement = mediaElement;
			// One handler is kept, from the latest call; it removes itself once the element reports
			// Stopped, so state changes keep refreshing the transport properties until then.
			_mediaElement.CurrentStateChanged += _mediaElement_CurrentStateChanged;
		}

		private void _mediaElement_CurrentStateChanged( object sender, RoutedEventArgs e )
		{
			var element = (MediaElement)sender;

			// If this element has stopped playing, stop tracking it, since we know it's done being used.
			if( element.CurrentState == MediaElementState.Stopped
				&& _mediaElement != null )
			{
				_mediaElement.CurrentStateChanged -= _mediaElement_CurrentStateChanged;
				_mediaElement = null;
			}

			// These notifications are raised on every state change, including Opening and
			// Buffering, and not only on Stopped.
			OnPropertyChanged( "IsPlaying" );
			OnPropertyChanged( "TransportButtonVisibility" );
			OnPropertyChanged( "TransportImage" );
		}

		/// <summary>
		/// True only when this patch still owns the tracked element and it is in the Playing state.
		/// While that element is Buffering, the result is false.
		/// </summary>
		public bool IsPlaying { get { return _mediaElement != null && _mediaElement.Tag == this && (_mediaElement.CurrentState == MediaElementState.Playing); } }

		public System.Windows.Visibility TransportButtonVisibility
		{
			get
			{
				// In effect the result is Visible whenever this is the focused current patch and
				// any of its phrases has audio, or whenever IsPlaying is true, and Collapsed in
				// every other case.
				if( _owner.CurrentPatchViewModel == this
					&& _owner.View.ContainsFocus()
					&& _owner.CurrentPatch.Phrases.Any( p => ((Phrase)p).HasAudio ) )
				{
					// Playing? -> Visible
					if( IsPlaying )
						return Visibility.Visible;
					// Not playing and a current patch -> Visible
					else
						return Visibility.Visible;
				}
				else
				{
					// Not playing and isn't a current patch -> Collapsed
					if( !IsPlaying )
						return Visibility.Collapsed;
					// Playing and isn't a current patch -> Visible
					else
						return Visibility.Visible;
				}
			}
		}

		public BitmapImage TransportImage
		{
			get
			{
				if( _mediaElement != null )
				{
					switch( _mediaElement.CurrentState )
					{
						case MediaElementState.Opening:
						case MediaElementState.Buffering:
						case MediaElementState.Playing:
						case MediaElementState.Individualizing:
						case MediaElementState.AcquiringLicense:
							// During Opening or Buffering, IsPlaying is false, so the play image
							// is shown. The stop image appears only once the element is Playing
							// and owned by this patch.
							if( IsPlaying )
								return _stopImage;
							else
								return _playImage;

						case MediaElementState.Paused:
						case MediaElementState.Stopped:
						default:
							return _playImage;
					}
				}

				return _playImage;
			}
		}

		#endregion

		/// <summary>
		/// All paste-able actions from all phrases composed with all patch based actions.
		/// </summary>
		public IEnumerable<ICommandAction> Actions
		{
			// The iterator is lazy. It yields the shared patch setter action first, then each
			// phrase's actions in the order of the mirrored collection.
			get
			{
				// This patch's actions.
				yield return _propertySetterAction;

				// All phrase actions.
				foreach( PhraseViewModel phrase in _phraseViewModels )
				foreach( var action in phrase.Actions )
					yield return action;
			}
		}

		public bool CanEdit { get { return _model.ShallowModifiedStatus != ModifiedStates.DefaultEmpty; } }
		/// <summary>
		/// A status of zero blanks the display. The format shows only the minutes component and
		/// tenths, so 83.25 seconds gives "01:23.2", and any hours are dropped.
		/// </summary>
		public string LengthString { get { return this.ShallowModifiedStatus != 0 ? _model.Length.ToString(@"mm\:ss\.f") : string.Empty; } }
		public string GenreName { get { return this.ShallowModifiedStatus != 0 ? GenreNames.GetFriendlyName( this.Genre ) : string.Empty; } }

		#region Property forwarders

		/// <summary>
		/// Each setter passes the model property name as a string to SetPropertyAsCommand, so these
		/// strings must match the properties of Patch.
		/// </summary>
		public string Name { get { return _model.Name; } set { SetPropertyAsCommand( "Name", value.Trim() ); } }

		public TimeSpan Length { get { return _model.Length; } }

		public string Description { get { return _model.Description; } set { SetPropertyAsCommand( "Description", value ); } }

		public Genre Genre { get { return _model.Genre; } set { SetPropertyAsCommand( "Genre", value ); } }

		public string Artist { get { return _model.Artist; } set { SetPropertyAsCommand( "Artist", value ); } }

		public double Rating { get { return _model.Rating; } set { SetPropertyAsCommand( "Rating", value ); } }

		public StopMode StopMode { get { return _model.StopMode; } set { SetPropertyAsCommand( "StopMode", value ); } }

		public RhythmType RhythmType { get { return _model.RhythmType; } set { SetPropertyAsCommand( "RhythmType", value ); } }

		public string TagsAsString { get { return _model.TagsAsString; } set { SetPropertyAsCommand( "TagsAsString", value ); } }

		public DateTime? LastSyncDate { get { return _model.LastSyncDate; } }

		public ObservableCollection<IPhrase> Phrases { get { return _phraseViewModels; } }

		public string LastSyncDateString
		{
			get
			{
				// When no sync date is set, the display shows an empty string.
				if( _model.LastSyncDate == null ) return string.Empty;
				return _model.LastSyncDate.Value.ToShortDateString();
			}
		}


		#endregion

		public BitmapImage StatusImage
		{
			get
			{
				// Only the two modified flags are kept for the switch. For example, AudioModified
				// alone selects the audio image. When neither flag is set, the New flag chooses
				// the new-song image, and otherwise the method returns null.
				switch( _model.DeepModifiedStatus & (ModifiedStates.AudioModified | ModifiedStates.SettingsModified) )
				{
					case ModifiedStates.AudioModified | ModifiedStates.SettingsModified:
						return _allModifiedImage;

					case ModifiedStates.SettingsModified:
						return _settingsModifiedImage;

					case ModifiedStates.AudioModified:
						return _audioModifiedImage;

					default:
						if( (_model.DeepModifiedStatus & ModifiedStates.New) == ModifiedStates.New )
							return _newPatchImage;
						break;
				}

				return null;
			}
		}

		/// <summary>
		/// The action runs first. Afterwards a JamManPatch that is not flagged New has its whole
		/// ShallowModifiedStatus replaced by SettingsModified, and no flag is added to the existing
		/// value.
		/// </summary>
		private void SetPropertyAsCommand( string name, object value )
		{
			// Dispatch the property to the set property command object.
			_propertySetterAction.Execute( _model, name, value );

			// If we're talking about a patch and it's not inited as first yet, set it to settings modified.
			var p = _model as JamManPatch;
			if( p != null && (p.ShallowModifiedStatus & ModifiedStates.New) != ModifiedStates.New )
				p.ShallowModifiedStatus = ModifiedStates.SettingsModified;
		}

		/// <summary>
		/// These images are static, so every patch view model shares one instance of each. The URIs
		/// are relative.
		/// </summary>
		static BitmapImage _audioModifiedImage = new BitmapImage( new Uri( "Graphics/Small/AudioMod.png", UriKind.Relative ) );
		static BitmapImage _settingsModifiedImage = new BitmapImage( new Uri( "Graphics/Small/Settings.png", UriKind.Relative ) );
		static BitmapImage _allModifiedImage = new BitmapImage( new Uri( "Graphics/Small/SettingsAndAudioMod.png", UriKind.Relative ) );
		static BitmapImage _newPatchImage = new BitmapImage( new Uri( "Graphics/Small/NewSong.png", UriKind.Relative ) );
		static BitmapImage _playImage = new BitmapImage( new Uri( "Graphics/Small/Play.png", UriKind.Relative ) );
		static BitmapImage _stopImage = new BitmapImage( new Uri( "Graphics/Small/Stop.png", UriKind.Relative ) );
		/// <summary>
		/// A single static action, built from the "SetPatchProperty" command, serves every patch
		/// view model. Its Execute receives the target model on each call.
		/// </summary>
		static PropertySetterAction<Patch> _propertySetterAction = new PropertySetterAction<Patch>( AppCommands.GetCommand( "SetPatchProperty" ) );
		/// <summary>
		/// Set by Play and cleared when the element reports Stopped. While it is null, IsPlaying is
		/// false and TransportImage shows play.
		/// </summary>
		private MediaElement _mediaElement;

		private static void _model_PropertyChanged( PatchViewModel instance, object sender, PropertyChangedEventArgs e )
		{
			// The model's own change is re-raised unchanged first, and then the derived properties
			// are raised. For example, a Genre change raises both Genre and GenreName.
			instance.OnPropertyChanged( e );

			switch( e.PropertyName )
			{
				case "LastSyncDate":
					instance.OnPropertyChanged( new PropertyChangedEventArgs( "LastSyncDateString" ) );
					break;

				case "ShallowModifiedStatus":
				// Changes to these values affect the status icon, editability, and the blanking of
				// LengthString and GenreName when the status is zero.
				case "IsDefault":
					instance.OnPropertyChanged( "StatusImage" );
					instance.OnPropertyChanged( "CanEdit" );
					instance.OnPropertyChanged( "LengthString" );
					instance.OnPropertyChanged( "GenreName" );
					break;

				case "Length":
					instance.OnPropertyChanged( "LengthString" );
					break;

				case "Genre":
					instance.OnPropertyChanged( "GenreName" );
					break;
			}
		}

		private static void _owner_CurrentPatchChanged( PatchViewModel instance, object sender, EventArgs e )
		{
			instance.OnPropertyChanged( "TransportButtonVisibility" );
			instance.OnPropertyChanged( "TransportImage" );
		}

		private static void _owner_ViewFocusChanged( PatchViewModel instance, object sender, EventArgs e )
		{
			// TransportImage does not depend on focus, so only the visibility is refreshed here.
			instance.OnPropertyChanged( "TransportButtonVisibility" );
		}
	}
}
