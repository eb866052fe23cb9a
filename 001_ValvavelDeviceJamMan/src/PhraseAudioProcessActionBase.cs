using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// Base for in-place audio edits. It moves each loop's audio into the backup cache, processes
	/// the cache copy back to the original path, and logs the backups for undo.
	/// </summary>
	public abstract class PhraseAudioProcessActionBase : PhraseAudioDestructiveAction
	{

		#region Abstract Members

		/// <summary>
		/// Processes the audio of the phrase from the source file into the target file
		/// </summary>
		protected abstract void ProcessAsync(Phrase phrase, FileSystemPath sourceFilePath, FileSystemPath targetFilePath, Action completionHandler, Action<Exception> errorHandler);

		/// <summary>
		/// Name of the operation shown in the progress dialog
		/// </summary>
		protected abstract string OperationName { get; }

		#endregion Abstract Members

		#region Constructors (1) 

		public PhraseAudioProcessActionBase(PatchContainerViewModel patchContainer)
			: base(patchContainer)
		{
		}

		#endregion Constructors 

		#region Properties (2) 

		/// <summary>
		/// Ability to execute on selected items
		/// </summary>
		public override bool CanExecute
		{
			get {
				return this.PatchContainer.CurrentPatch != null && this.PatchContainer.CurrentPatch.Phrases.Count > 0 && ((Phrase)this.PatchContainer.CurrentPatch.Phrases[0]).HasAudio;
			}
		}

		#endregion Methods

		#region ICommandAction Implementation

		// Public Methods (2) 

		/// <summary>
		/// Execute the command on the current or specified items
		/// Arguments: A IEnumerable{Patch}
		/// This class will add history logging
		/// </summary>
		/// <param name="args">A IEnumerable{Patch}. If left out the current items will be used</param>
		public sealed override void Execute(Object args)
		{
			((MainPage)Application.Current.RootVisual).PlaybackMediaElement.Stop(); // only supports single thread and single cache

			// find out whether we are redoing before laying foundation
			bool redoing = CommandRouter.Instance.ActionHistory.ExecutingRedo;

			// determine which patches to do this on
			IEnumerable<Patch> patches;
			if (args == null)
			{
				// use current patches
				// must convert to list because our CurrentPatches actually works double duty
				// and is turned into the selected view patch objects in the code below
				patches = this.PatchContainer.SelectedPatches.ToArray();
			}
			else
			{
				patches = (IEnumerable<Patch>)args;
			}

			// we may not use all of the history entries if some are skipped or there are errors during processing
			int patchesCount = patches.Count();
			List<PatchTransferInfo> undoAllMemento = new List<PatchTransferInfo>(patchesCount);

			// launch progress dialog
			var dlg = new FileProgressDialog();
			dlg.Title = "Processing Audio";
			dlg.ProgressIsIndeterminate = patchesCount == 1;
			dlg.CancelMode = DialogCancelMode.Disallowed;

			dlg.Show();

			// process each in an asynchronous sequence
			patches.ForEachAsync((patch, cont) =>
			{
				dlg.StatusText = this.OperationName + " " + patch.Name.Quoted();

				// Only the first phrase is processed; loops are assumed to have at least one
				// phrase.
				Phrase phrase = (Phrase)patch.Phrases[0]; // only the first phrase has audio right now...

				// move the atom to be processed to the backup folder if needed for undo
				MoveAudioFilesToLocalCache(patch, false,
					// retrieves the cached file
					fileCachePairs =>
					{

						var fileCachePairsArray = fileCachePairs.ToArray();

						// Only the first cached file is used as the source, to match the single
						// phrase with audio.
						string cachePath = fileCachePairsArray.First().LocalCachePath;
						var cacheFsPath = new FileSystemPath(DesktopIntegrationManager.Instance.HostEndPoint.FileSystem, cachePath);

						var undoMemento = new PatchTransferInfo
						{
							OriginalPatch = patch,
							OriginalAncestry = ((IHierarchyMember)patch).GetAncestryIDs(false).ToArray(),
							CachedFileInfos = fileCachePairsArray
						};

						// finaly ready to process; we need to process to the same location we took it from
						ProcessAsync(phrase, cacheFsPath, phrase.AudioFilePath, () =>
						{
							// A memento is added only on success. Failed loops get their backup
							// restored and are left out of the undo list.
							undoAllMemento.Add(undoMemento);
							cont();
						}, ex =>
						{
							string msg = ex.FormatExceptionMessage("Unable to execute the command for " + patch.Name.Quoted());
							MessageBox.Show(msg, this.Command.DefaultCaption + " Failed", MessageBoxButton.OK);

							// restore the audio back if it fails by canceling the processing
							RestoreCachedFiles(fileCachePairsArray, undoMemento.OriginalAncestry, false, () => cont(),
								ex_ => 
								{
									MessageBox.Show(ex_.FormatExceptionMessage("An error occurred while restoring audio files for " + patch.Name.Quoted()),
										"Restore Failed", MessageBoxButton.OK);
									cont();
								}
							);
						});
					}, ex =>
					{
						string msg = ex.FormatExceptionMessage("Unable to execute the command for " + patch.Name.Quoted());
						MessageBox.Show(msg, this.Command.DefaultCaption + " Failed", MessageBoxButton.OK);
						cont();
					});
			}, () =>
			{
				// log this event in history
				CommandRouter.Instance.ActionHistory.LogExecutedAction(this, this.CurrentCaption, undoAllMemento, patches, redoing);
				dlg.Close();
			});
		}

		// Protected Methods (2) 

		/// <summary>
		/// Indicate whether the command can undo
		/// </summary>
		public override bool CanUndo(Object stateMemento)
		{
			return true;
		}
		/// <summary>
		/// Restores the cached audio files of the processed patches
		/// </summary>
		/// <param name="stateMemento">the collection of patch transfer infos logged by Execute</param>
		protected sealed override void UndoInternal(Object stateMemento)
		{
			((MainPage)Application.Current.RootVisual).PlaybackMediaElement.Stop(); // only supports single thread and single cache

			var patchMementos = (IEnumerable<PatchTransferInfo>)stateMemento;

			// launch progress dialog
			var dlg = new FileProgressDialog();
			dlg.ProgressIsIndeterminate = true;
			dlg.Show();

			// process each in an asynchronous sequence
			patchMementos.ForEachAsync((patchInfo, cont) =>
			{
				dlg.StatusText = "Restoring " + patchInfo.OriginalPatch.Name.Quoted() + " audio";
				RestoreCachedFiles(patchInfo.CachedFileInfos, patchInfo.OriginalAncestry, false, () =>  cont(),
					ex => // error handler
					{
						string msg = ex.FormatExceptionMessage("Unable to restore files for " + patchInfo.OriginalPatch.Name.Quoted());
						MessageBox.Show(msg, this.Command.DefaultCaption + " Failed", MessageBoxButton.OK);
						cont();
					});
			}, () => // end handler
			{
				 // allow subclasses to respond to undo
				OnUndone(patchMementos);
				dlg.Close();
			});
		}

		/// <summary>
		/// Subclasses may implement the undo operation accordingly
		/// </summary>
		/// <param name="restoredPatchInfos"></param>
		protected virtual void OnUndone(IEnumerable<PatchTransferInfo> restoredPatchInfos)
		{
			
		}

		#endregion Methods 

		#region ICommandAction Implementation

		public override string CurrentCaption
		{
			get 
			{
				if (this.CanExecute)
				{
					if (this.PatchContainer.CurrentPatch == null || this.PatchContainer.CurrentPatch.Phrases.Count == 0)
						throw new InvalidOperationException();

					// A single selection puts the loop's name into the caption format. Several
					// selections use a generic phrase instead.
					int count = this.PatchContainer.SelectedViewPatches.Count();

					if (count == 1)
						return string.Format(CultureInfo.InvariantCulture,
							this.Command.DefaultCaption, this.PatchContainer.CurrentPatch.Name.Quoted());
					else
						return string.Format(CultureInfo.InvariantCulture,
							this.Command.DefaultCaption, "selected loops");
				}
				else
					return base.CurrentCaption;
			}
		}
		#endregion // ICommandActionImplementation
	}
}
