using System;
using System.Collections.Generic;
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
	/// Replaces loops in this container with copies of other loops, backing up the replaced audio
	/// first when undo on delete is enabled, and logs the replaced loops so they can be restored.
	/// </summary>
	public sealed class PatchReplaceAction : PhraseAudioDestructiveAction
	{
		#region Constructors (1)

		public PatchReplaceAction(PatchContainerViewModel patchContainer)
			:
			base(patchContainer)
		{
			this.Command = AppCommands.GetCommand("ReplaceLoops");
		}

		#endregion Constructors

		#region Properties (2)

		public override bool CanExecute
		{
			get { return true; }
		}


		#endregion Properties

		#region Methods (7)

		// Public Methods (2) 
		public override void Execute(object args)
		{
			if (args == null)
				throw new ArgumentNullException("args");

			// Read before any async work starts, because the redo flag is only meaningful while
			// the router is still inside this call.
			bool redoing = CommandRouter.Instance.ActionHistory.ExecutingRedo;

			// Each entry names a source loop by ancestry and index and a target slot in this
			// container by Index.
			IEnumerable<PatchTransferInfo> patchInfos = (IEnumerable<PatchTransferInfo>)args;

			List<PatchTransferInfo> patchMementos =
				new List<PatchTransferInfo>();

			var dlg = new FileProgressDialog();
			// A single loop shows an indeterminate bar. Otherwise the maximum is the sum of loop
			// sizes, doubled by the backup pass when undo is on, matching the two increments made
			// per loop.
			if (patchInfos.Count() == 1)
				dlg.ProgressIsIndeterminate = true;
			else
			{
				dlg.ProgressMax = patchInfos.Sum(pi => pi.ReplacementPatch.ProgressLength);
				if (AppSettings.Instance.CreateUndoWhenDeleting)
					dlg.ProgressMax += patchInfos.Sum(pi => pi.OriginalPatch.ProgressLength);
			}
			dlg.Title = "Copying Files";
			dlg.CancelMode = DialogCancelMode.Disallowed;
			dlg.Show();

			// handler for failed operation
			Action<Exception> failureHandler = ex =>
			{
				dlg.Close();
				MessageBox.Show(ex.FormatExceptionMessage("Unable to copy loop."), CurrentCaption + " Failed", MessageBoxButton.OK);
			};

			// start with the root as the starting point for all searches
			var patchesRoot = PatchContainer.Model.GetAncestry(true).First();

			// Loops are handled one at a time; cont starts the next, and the final callback runs
			// only after every loop has called cont.
			patchInfos.ForEachAsync((patchInfo, cont) =>
			{
				// find the appropriate container (library/device/ad hoc)
				var sourcePatchContainer = patchesRoot.FindDescendantOrSelf<IPatchContainer>(patchInfo.OriginalAncestry, true);

				// The source is looked up by position, so it must still sit at OriginalIndex in
				// the container found from the root.
				var sourcePatch = sourcePatchContainer.Patches[patchInfo.OriginalIndex];

				int targetIndex = patchInfo.Index;
				var targetPatch = PatchContainer.Model.Patches[targetIndex];

				var sourceAudioFormat = patchInfo.AudioFileFormat;
				Patch sourcePatchCopy = null;

				// copies the files and replaces the patches once the patch file caches have been retrieved from the backup area (if selected)
				Action<IList<FileCacheInfo>> copyAndReplace = patchFileCacheInfos =>
				{
					// copy the loop and its audio to the target
					Action wrap = () =>
					{
						// The memento records the target slot's old loop as OriginalPatch so undo
						// can put it back, along with the backed up files and this container's
						// native format.
						var patchInfoCopy = new PatchTransferInfo()
						{
							OriginalPatch = targetPatch,
							ReplacementPatch = sourcePatchCopy,
							Index = targetIndex,
							CachedFileInfos = patchFileCacheInfos == null ? null : patchFileCacheInfos.ToArray(),
							AudioFileFormat = this.PatchContainer.Model.NativeAudioFormat
						};
						patchMementos.Add(patchInfoCopy);

						dlg.StatusText = "Copying " + sourcePatch.Name.Quoted();
						PatchContainer.ReplacePatchAsync(targetIndex, sourcePatchCopy, sourcePatch.GetActualPhraseAudioFilePaths(),
								AudioFileTransferOp.ConvertAndCopy, sourceAudioFormat, false, () =>
								{
									dlg.ProgressValue += sourcePatch.ProgressLength;
									cont();
								}, failureHandler);
					};

					// Jam lists reference the source loop itself. Other containers get a unique
					// copy, so the source stays independent of the target.
					if (PatchContainer is JamListViewModel) // final jam lists do not copy loops to the library
					{
						sourcePatchCopy = sourcePatch;
						wrap();
					}
					else
					{
						sourcePatchCopy = PatchContainer.Model.CreatePatch();
						sourcePatchCopy.IntegrateFromAsync(sourcePatch, IntegrationAction.CopyPropertiesAsUnique, wrap, failureHandler);
					}
				};

				// test to see if we need to move the files to the backup area due to potential undo
				if (AppSettings.Instance.CreateUndoWhenDeleting)
				{
					dlg.StatusText = "Backing up " + targetPatch.Name.Quoted() + " audio";
					// The old audio is moved out before replacement, so the backup holds the
					// target's files rather than the new ones.
					MoveAudioFilesToLocalCache(targetPatch, true,
						cacheInfo =>
						{
							dlg.ProgressValue += targetPatch.ProgressLength;
							copyAndReplace(cacheInfo);
						}, failureHandler);
				}
				else // if undo is not supported in general, then see if user is willing to overwrite without backup
				{
					// Without backup, the user is asked only when the target has unsaved changes
					// and the container is not a jam list.
					if (targetPatch.ShallowModifiedStatus == ModifiedStates.Unmodified ||
						PatchContainer is JamListViewModel ||
						MessageBox.Show("Are you sure you want to permanently delete the loop " + targetPatch.Name.Quoted() + "?", "Undo Unavailable", MessageBoxButton.OKCancel)
							== MessageBoxResult.OK)
					{
						copyAndReplace(null);
					}
					else
						dlg.Close();
				}
			}, () =>
			{
				// The history entry takes only the loops that reached the copy step.
				var patchMementosFinal = patchMementos;
				// log this event in history
				CommandRouter.Instance.ActionHistory.LogExecutedAction(this, CurrentCaption, patchMementosFinal, args, redoing);
				dlg.Close();
			});
		}

		public override bool CanUndo(object stateMemento)
		{
			// note: here we are assuming that there is historical data for what to undo
			return true;
		}
		// Protected Methods (1) 
		protected override void UndoInternal(object stateMemento)
		{
			IEnumerable<PatchTransferInfo> patchMementos = (IEnumerable<PatchTransferInfo>)stateMemento;

			var dlg = new FileProgressDialog();
			// Undo swaps each slot back to its old loop, restoring the cached audio in the
			// recorded format.
			if (patchMementos.Count() == 1)
				dlg.ProgressIsIndeterminate = true;
			else
			{
				dlg.ProgressMax = patchMementos.Sum(pm => pm.OriginalPatch.ProgressLength);
			}
			dlg.CancelMode = DialogCancelMode.Disallowed;
			dlg.Show();

			int targetPatchIndex = -1;

			// handler for failed operation
			Action<Exception> failureHandler = ex =>
			{
				dlg.Close();
				string msg = ex.FormatExceptionMessage("Loop copy could not be completed.");
				MessageBox.Show(msg, CurrentCaption + " Failed", MessageBoxButton.OK);
			};

			patchMementos.ForEachAsync((patchMemento, cont) =>
			{
				var sourcePatch = patchMemento.OriginalPatch;
				targetPatchIndex = patchMemento.Index;
				var targetPatch = PatchContainer.Model.Patches[targetPatchIndex];
				var audioFormat = patchMemento.AudioFileFormat;

				dlg.StatusText = "Restoring " + sourcePatch.Name.Quoted() + " audio";

				// Null file lists are passed straight through, which means there are no files to
				// restore.
				IList<FileSystemPath> cachedFileInfos = null;
				// might be null if there were no user audio files
				if (patchMemento.CachedFileInfos != null)
					cachedFileInfos = patchMemento.CachedFileInfos
						.Select(c => c.GetCurrentFsPath(null)).ToArray();
						

				PatchContainer.ReplacePatchAsync(targetPatchIndex, sourcePatch,
						cachedFileInfos,
						AudioFileTransferOp.Restore,
						audioFormat, false,
						() =>
						{
							dlg.ProgressValue += sourcePatch.ProgressLength;
							cont();
						}, failureHandler);
			}, () =>
			{
				dlg.Close();
			});
		}
		#endregion Methods

		#region ICommandAction Implementation

		public override string CurrentCaption
		{
			get { return this.Command.DefaultCaption; }
		}
		#endregion // ICommandActionImplementation
	}
}
