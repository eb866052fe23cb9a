using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;
using Valvavel.Windows.Data;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// The list of loops of one container (the library, a JamList or a device bank) as its content
	/// view shows it: the loops' view models, the filtered view, the current and selected loops,
	/// and the container's actions, which become the active ones while its view has the focus.
	/// </summary>
	public class PatchContainerViewModel : IActivableCommandTarget
	{
		/// <summary>
		/// Word patterns of the generated loop names.
		/// </summary>
		private static readonly PartsOfSpeech[][] _namePatterns = new PartsOfSpeech[][]
		{
			new[] { PartsOfSpeech.Adjective, PartsOfSpeech.Noun },
			new[] { PartsOfSpeech.The, PartsOfSpeech.Adjective, PartsOfSpeech.Noun },
			new[] { PartsOfSpeech.Noun, PartsOfSpeech.Of, PartsOfSpeech.Noun },
			new[] { PartsOfSpeech.The, PartsOfSpeech.Noun, PartsOfSpeech.Of, PartsOfSpeech.Adjective, PartsOfSpeech.Noun },
			new[] { PartsOfSpeech.Adverb, PartsOfSpeech.Adjective, PartsOfSpeech.Noun },
			new[] { PartsOfSpeech.VerbParticiple, PartsOfSpeech.Noun },
		};
		private static NameGenerator _nameGenerator;

		private readonly IPatchContainer _model;
		private readonly MirroringObservableCollection<PatchViewModel, Patch> _patchViewModels;
		private readonly ListCollectionView _viewPatches;
		private readonly List<ICommandAction> _actions;
		private readonly List<ICommandAction> _nodeCommonActions;
		private readonly PatchCreateFromAudioAction _importAudioAction;
		private readonly PatchReplaceAction _replaceAction;
		private ContentsListPanel _view;
		private List<PatchViewModel> _selectedViewPatches = new List<PatchViewModel>();
		private string _patchFilter = string.Empty;
		private EventHandler _activated;

		public event EventHandler CurrentPatchChanged;
		public event EventHandler SelectedPatchesChanged;
		public event EventHandler ViewFocusChanged;

		public PatchContainerViewModel(IPatchContainer model)
		{
			if (model == null)
				throw new ArgumentNullException("model");

			_model = model;
			_patchViewModels = new MirroringObservableCollection<PatchViewModel, Patch>(model.Patches, patch => new PatchViewModel(this, patch));
			_viewPatches = new ListCollectionView(_patchViewModels);

			var newPatchAction = new NewPatchAction(this);
			_importAudioAction = new PatchCreateFromAudioAction(this);
			var exportAudioAction = new PatchExportAudioAction(this);
			var initiateImportAudioAction = new InitiateImportAudioAction(this, _importAudioAction);
			_replaceAction = new PatchReplaceAction(this);
			_nodeCommonActions = new List<ICommandAction> { newPatchAction, initiateImportAudioAction, _importAudioAction };
			_actions = new List<ICommandAction>(_nodeCommonActions)
			{
				exportAudioAction,
				new InitiateExportAudioAction(this, exportAudioAction),
				new PatchCopyAction(this),
				new PatchCutAction(this),
				new PatchPasteAction(this),
				new PatchDeleteAction(this),
				_replaceAction,
				new PhraseAudioNormalizeAction(this),
				new PhraseAudioAttenuate3dBAction(this),
				new PhraseAudioAttenuate6dBAction(this),
			};
			for (int count = 1; count <= 7; count++)
			{
				_actions.Add(new PhraseAudioMultiplyAction(this, count));
			}
		}

		#region Model and view

		public IPatchContainer Model
		{
			get { return _model; }
		}

		public bool IsFixedSize
		{
			get { return _model.IsFixedSize; }
		}

		/// <summary>
		/// The content view showing this list. Setting a view shows the list in it and makes this
		/// list's actions active whenever the view has the focus; null detaches the view.
		/// </summary>
		public ContentsListPanel View
		{
			get { return _view; }
			set
			{
				if (_view == value)
					return;

				if (_view != null)
				{
					_view.SelectionChanged -= View_SelectionChanged;
					_view.GotFocus -= View_FocusChanged;
					_view.LostFocus -= View_FocusChanged;
					_view.ViewModel = null;
					CommandRouter.Instance.UnregisterForegroundTarget(this);
				}

				_view = value;

				if (_view != null)
				{
					_view.ViewModel = this;
					_view.SelectionChanged += View_SelectionChanged;
					_view.GotFocus += View_FocusChanged;
					_view.LostFocus += View_FocusChanged;
					CommandRouter.Instance.RegisterForegroundTarget(this);
				}
			}
		}

		private void View_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			UpdateCurrentAndSelectedPatches();
		}

		private void View_FocusChanged(object sender, RoutedEventArgs e)
		{
			if (_view.ContainsFocus() && _activated != null)
				_activated(this, EventArgs.Empty);

			if (ViewFocusChanged != null)
				ViewFocusChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Takes the current and selected loops from the view again, and says so.
		/// </summary>
		public void UpdateCurrentAndSelectedPatches()
		{
			_selectedViewPatches = _view == null ? new List<PatchViewModel>() : _view.SelectedItems.Where(p => _patchViewModels.Contains(p)).ToList();

			if (SelectedPatchesChanged != null)
				SelectedPatchesChanged(this, EventArgs.Empty);
			if (CurrentPatchChanged != null)
				CurrentPatchChanged(this, EventArgs.Empty);
		}

		#endregion Model and view

		#region Loops

		/// <summary>
		/// The loops' view models, in the order of the container.
		/// </summary>
		public ObservableCollection<PatchViewModel> PatchViewModels
		{
			get { return _patchViewModels; }
		}

		/// <summary>
		/// The loops as shown: those that match the search text.
		/// </summary>
		public ListCollectionView ViewPatches
		{
			get { return _viewPatches; }
		}

		/// <summary>
		/// The search text: only the loops whose name, artist, description or tags contain it are shown.
		/// </summary>
		public string PatchFilter
		{
			get { return _patchFilter; }
			set
			{
				_patchFilter = value ?? string.Empty;
				_viewPatches.Filter = _patchFilter.Length == 0 ? null : new Predicate<object>(item => MatchesFilter((PatchViewModel)item));
			}
		}

		private bool MatchesFilter(PatchViewModel patch)
		{
			var model = patch.Model;
			return new[] { model.Name, model.Artist, model.Description, model.TagsAsString }
				.Any(text => text != null && text.IndexOf(_patchFilter, StringComparison.CurrentCultureIgnoreCase) >= 0);
		}

		public PatchViewModel CurrentPatchViewModel
		{
			get { return _selectedViewPatches.FirstOrDefault(); }
		}

		public Patch CurrentPatch
		{
			get { return CurrentPatchViewModel == null ? null : CurrentPatchViewModel.Model; }
		}

		public int CurrentPatchLogicalIndex
		{
			get { return CurrentPatchViewModel == null ? -1 : GetLogicalIndexOf(CurrentPatchViewModel); }
		}

		public IEnumerable<PatchViewModel> SelectedViewPatches
		{
			get { return _selectedViewPatches; }
		}

		public IEnumerable<Patch> SelectedPatches
		{
			get { return _selectedViewPatches.Select(p => p.Model); }
		}

		public IEnumerable<int> SelectedPatchesLogicalIndices
		{
			get { return _selectedViewPatches.Select(GetLogicalIndexOf); }
		}

		public int GetLogicalIndexOf(PatchViewModel patch)
		{
			return _patchViewModels.IndexOf(patch);
		}

		/// <summary>
		/// The loop and the ones after it in the container, as many as asked for while there are any.
		/// </summary>
		public IEnumerable<PatchViewModel> GetSubsequentPatchesInclusive(PatchViewModel target, int count)
		{
			return _patchViewModels.Skip(GetLogicalIndexOf(target)).Take(count).ToList();
		}

		#endregion Loops

		#region Columns

		public bool ShowLocationNumberColumn
		{
			get { return _model.IsFixedSize; }
		}

		public bool ShowStatusColumn
		{
			get { return _model is JamManBank; }
		}

		public bool ShowSyncDateColumn
		{
			get { return _model is JamManBank; }
		}

		public Visibility StopModeVisibility
		{
			get { return _model.SupportsStopModes ? Visibility.Visible : Visibility.Collapsed; }
		}

		public Visibility ReversePlaybackVisibility
		{
			get { return _model.SupportsReversePlayback ? Visibility.Visible : Visibility.Collapsed; }
		}

		#endregion Columns

		#region Editing the container

		/// <summary>
		/// Adds a new empty loop at the end of the container.
		/// </summary>
		public Patch AddNewPatch()
		{
			var patch = _model.CreatePatch();
			patch.Name = _model.GetDuplicatedPatchName(Patch.DefaultNewPatchName);
			_model.Patches.Add(patch);
			return patch;
		}

		/// <summary>
		/// Takes the loop out: a fixed-size container keeps an empty loop in its place.
		/// </summary>
		public void RemovePatchAt(int logicalIndex)
		{
			if (IsFixedSize)
				_model.Patches[logicalIndex] = _model.CreatePatch();
			else
				_model.Patches.RemoveAt(logicalIndex);
		}

		/// <summary>
		/// Puts the loop back at its place: into the slot of a fixed-size container, or inserted.
		/// </summary>
		public void InsertOrReplacePatchAt(int logicalIndex, Patch patch)
		{
			if (IsFixedSize)
				_model.Patches[logicalIndex] = patch;
			else
				_model.Patches.Insert(Math.Min(logicalIndex, _model.Patches.Count), patch);
		}

		/// <summary>
		/// Adds the loop with its audio: each phrase's file is brought into the container, in the
		/// container's format.
		/// </summary>
		public void AddPatchAsync(Patch patch, IList<FileSystemPath> audioFilePaths, Action completionHandler, Action<Exception> errorHandler)
		{
			var phrases = patch.Phrases.Cast<Phrase>().ToArray();
			Enumerable.Range(0, Math.Min(phrases.Length, audioFilePaths.Count))
				.Where(i => !audioFilePaths[i].IsNull)
				.ForEachAsync((i, cont) => phrases[i].CopyAudioFrom(audioFilePaths[i], new AudioFormat(), cont, errorHandler),
					() =>
					{
						_model.Patches.Add(patch);
						completionHandler();
					});
		}

		/// <summary>
		/// Puts the loop into the slot with its audio: the phrases' files are copied (and converted
		/// where the formats differ) or, to restore, moved back; a device loop's settings are then saved.
		/// </summary>
		public virtual void ReplacePatchAsync(int logicalIndex,
			Patch newPatch,
			IList<FileSystemPath> newPatchAudioFilePaths,
			AudioFileTransferOp fileOp,
			AudioFormat sourceAudioFormat,
			bool showProgressDialog,
			Action completionHandler,
			Action<Exception> errorHandler)
		{
			FileProgressDialog dlg = null;
			if (showProgressDialog)
			{
				dlg = new FileProgressDialog { ProgressIsIndeterminate = true, CancelMode = DialogCancelMode.Disallowed };
				dlg.StatusText = "Copying " + newPatch.Name.Quoted();
				dlg.Show();
			}
			Action<Exception> failureHandler = ex =>
			{
				if (dlg != null)
					dlg.Close();
				errorHandler(ex);
			};

			_model.Patches[logicalIndex] = newPatch;

			var phrases = newPatch.Phrases.Cast<Phrase>().ToArray();
			var paths = newPatchAudioFilePaths ?? new FileSystemPath[0];
			Enumerable.Range(0, Math.Min(phrases.Length, paths.Count))
				.Where(i => !paths[i].IsNull)
				.ForEachAsync((i, cont) =>
				{
					var phrase = phrases[i];
					if (fileOp == AudioFileTransferOp.ConvertAndCopy)
					{
						phrase.CopyAudioFrom(paths[i], sourceAudioFormat, cont, failureHandler);
						return;
					}
					var target = phrase.AudioFilePath;
					target.FileSystem.CreateFolderAsync(target.FileSystem.GetFolderPath(target.Path), false,
						() => FileSystem.MoveFileAsync(paths[i].FileSystem, paths[i].Path, target.FileSystem, target.Path, true,
							() =>
							{
								phrase.HasAudio = true;
								cont();
							}, failureHandler, Deployment.Current.Dispatcher),
						failureHandler, Deployment.Current.Dispatcher);
				},
				() =>
				{
					Action done = () =>
					{
						if (dlg != null)
							dlg.Close();
						completionHandler();
					};
					// An empty loop was already saved (its folder deleted) by the bank when it took the slot.
					var devicePatch = newPatch as JamManPatch;
					if (devicePatch != null && devicePatch.Owner != null && devicePatch.DeepModifiedStatus != ModifiedStates.DefaultEmpty)
						devicePatch.TrySavePatchSettingsAsync(true, done, failureHandler);
					else
						done();
				});
		}

		/// <summary>
		/// Puts the source loops into the destination slots, as the replace command (undoably).
		/// </summary>
		public void ReplacePatchesAsCommand(IEnumerable<PatchViewModel> destinations, IEnumerable<Patch> sources)
		{
			var patchInfos = destinations.Zip(sources, (destination, source) => new PatchTransferInfo
			{
				OriginalAncestry = source.Owner.GetAncestryIDs(true).ToArray(),
				OriginalIndex = source.Owner.Patches.IndexOf(source),
				OriginalPatch = destination.Model,
				ReplacementPatch = source,
				Index = GetLogicalIndexOf(destination),
				AudioFileFormat = source.Owner.NativeAudioFormat,
			}).ToList();

			if (_replaceAction.CanExecute)
				_replaceAction.Execute(patchInfos);
		}

		/// <summary>
		/// Imports the files dropped on the view as new loops, as the import command (undoably).
		/// </summary>
		public void CreatePatchesForDroppedFilesAsCommand(string[] fileNames)
		{
			if (_importAudioAction.CanExecute)
				_importAudioAction.Execute(fileNames);
		}

		/// <summary>
		/// Copies this list's loops to the bank, replacing its loops, once the user agrees.
		/// </summary>
		public void CopyPatchesWithWarningAsync(IPatchContainer target, Action completionHandler, Action<Exception> errorHandler)
		{
			var bank = (JamManBank)target;
			string message = string.Format("Are you sure you want to replace the existing items in {0}?", bank.Name);
			if (MessageBox.Show(message, "Copy to JamMan", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
				return;

			bank.Owner.PatchBanks.First(node => node.Model == bank).CopyFromListAsync(_model, completionHandler, errorHandler);
		}

		#endregion Editing the container

		/// <summary>
		/// A generated name for a loop, from the word list shipped with the application.
		/// </summary>
		public static string GetRandomPatchName()
		{
			if (_nameGenerator == null)
			{
				using (var stream = typeof(PatchContainerViewModel).Assembly.GetManifestResourceStream("common_word_list.txt"))
				{
					_nameGenerator = new NameGenerator(WordList.LoadList(stream), _namePatterns);
				}
			}

			return _nameGenerator.CreateRandomName();
		}

		#region IActivableCommandTarget implementation

		/// <summary>
		/// The actions that also apply while the container's node is selected in the tree.
		/// </summary>
		public IEnumerable<ICommandAction> NodeCommonActions
		{
			get { return _nodeCommonActions; }
		}

		public IEnumerable<ICommandAction> Actions
		{
			get { return _actions; }
		}

		event EventHandler IActivableCommandTarget.Activated
		{
			add { _activated += value; }
			remove { _activated -= value; }
		}

		#endregion IActivableCommandTarget implementation
	}
}
