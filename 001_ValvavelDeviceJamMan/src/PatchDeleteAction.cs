/*
 * Deleting loops either backs up their audio for undo or removes the loops outright after a
 * confirmation. When undo is enabled in the settings, or when the command is Cut, each loop's
 * audio is moved to the local cache one loop at a time. That loop is then removed at its logical
 * index and a PatchTransferInfo is recorded. The finished list is logged to the action history and
 * passed to OnDeleteExecutedAsync. Before either path, in a local library, JamLists that refer to
 * a loop being deleted are listed, and if the user agrees those references become empty
 * placeholder loops. Undo restores the cached audio and reinserts each loop at its recorded index.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Valvavel.WebApp.Framework;
using System.Windows.Threading;
using System.Linq;

namespace Valvavel.Device.JamMan
{
    public class PatchDeleteAction : PhraseAudioDestructiveAction
    {
        public PatchDeleteAction(PatchContainerViewModel patchContainer)
            : base(patchContainer)
        {
            this.Command = AppCommands.Delete;
        }

        /// <summary>
        /// This returns false as soon as the user cancels for any loop, and references already
        /// replaced for earlier loops in the list stay replaced. Outside a LocalLibrary there is
        /// nothing to check, so it returns true.
        /// </summary>
        public bool RemoveJamListPatchReferencesWithPrompt(IEnumerable<Patch> deletingPatches)
        {
            var lib = this.PatchContainer.Model as LocalLibrary;
            if (lib != null)
            {
                foreach (var deletingPatch in deletingPatches)
                {
                    var referencingJamLists = lib.GetReferencingJamLists(deletingPatch);
                    if (referencingJamLists.Any())
                    {
                        var sb = new System.Text.StringBuilder();

                        sb.Append("The following JamLists refer to the loop you are deleting:\n");
                        foreach (var jamList in referencingJamLists)
                        {
                            sb.Append('\n');
                            sb.Append(jamList.Name);
                        }
                        sb.Append("\n\nIf you continue, the loop will be removed from those JamLists. This cannot be undone.");

                        var result = MessageBox.Show(sb.ToString(), "Referenced Loop", MessageBoxButton.OKCancel);

                        if (result == MessageBoxResult.Cancel)
                            return false;

                        foreach (var jamList in referencingJamLists)
                        {
                            // Every slot holding the loop is replaced rather than removed, so the
                            // JamList keeps its length and its other loops keep their positions.
                            for (int i = 0; i < jamList.Patches.Count; i++)
                            {
                                if (jamList.Patches[i] == deletingPatch)
                                    jamList.Patches[i] = jamList.CreatePatch(); // Create empty/placeholder patch.
                            }
                        }
                    }
                }
            }
            return true;
        }

        public override bool CanExecute
        {
            get
            {
                return (this.PatchContainer.CurrentPatch != null && this.PatchContainer.CurrentPatch.ShallowModifiedStatus != ModifiedStates.DefaultEmpty);
            }
        }

        public override bool CanRedo
        {
            get
            {
                return true;
            }
        }

        public override void Execute(object args)
        {
            // Need to (?) stop playback before doing this since artifacts can be present otherwise?
            ((MainPage)Application.Current.RootVisual).PlaybackMediaElement.Stop();

            // This is read before any work, because the history entry logged at the end must know
            // whether this run was a redo.
            var redoing = CommandRouter.Instance.ActionHistory.ExecutingRedo;
            
            Tuple<Patch, int>[] deletedPatchInfo;
            // A first run takes the selection, while a redo gets back the array logged as args.
            // Sorting by descending index means no removal shifts a loop still waiting to be
            // removed: for indices 5 and 2, 5 goes first and 2 is still valid.
            if (args == null)
                deletedPatchInfo = this.PatchContainer.SelectedViewPatches
                                        .Select(p => new Tuple<Patch, int>(p.Model, PatchContainer.GetLogicalIndexOf(p)))
                                        .OrderByDescending(i => i.Item2).ToArray();
            else
                deletedPatchInfo = (Tuple<Patch, int>[])args;

            // Collect the original patches prior to deletion.
            var deletedPatches = deletedPatchInfo.Select(i => i.Item1);

            if ( !this.RemoveJamListPatchReferencesWithPrompt(deletedPatches))
                return;

            if (AppSettings.Instance.CreateUndoWhenDeleting || this.Command == AppCommands.Cut)
            {
                var dlg = new FileProgressDialog { ProgressIsIndeterminate = true, CancelMode = DialogCancelMode.Disallowed, Title = "Backup Progress" };
                dlg.Show();

                // The resolved array is logged as the redo argument, so a redo deletes the same
                // loops at the same indices.
                args = deletedPatchInfo;

                var undoMemento = new List<PatchTransferInfo>();
                var historyCaption = this.CurrentCaption;
                // Each loop passes control on by calling cont. The second callback logs the
                // history, closes the dialog and runs the subclass hook.
                deletedPatchInfo.ForEachAsync((patchInfo, cont) =>
                {
                    var patch = patchInfo.Item1;
                    dlg.StatusText = "Backing up " + patch.Name.Quoted() + " audio";
                    MoveAudioFilesToLocalCache(patch, true, cachedFileInfos =>
                        {
                                // Remove in UI thread here.
                                var patchLogicalIndex = patchInfo.Item2;
                                var originalAncestry = ((IHierarchyMember)patch).GetAncestryIDs( false).ToArray();
                                // Removal waits for the backup callback, so each memento carries
                                // the cache entries returned for its own loop.
                                PatchContainer.RemovePatchAt(patchLogicalIndex);

                                var patchMemento = new PatchTransferInfo
                                {
                                    OriginalPatch = patch,
                                    OriginalAncestry = originalAncestry,
                                    Index = patchLogicalIndex,
                                    CachedFileInfos = cachedFileInfos.ToArray(),
                                    AudioFileFormat = this.PatchContainer.Model.NativeAudioFormat,
                                };
                                undoMemento.Add(patchMemento);

                                cont();
                            },
                        ex =>
                        {
                            // On backup failure, the patch is still removed from this container at
                            // its logical index, the error is reported, and the loop continues. No
                            // undo entry is recorded for this patch.
                            try
                            {
                                // A loop that no longer has an owner is treated as already gone
                                // and is not removed again.
                                if (patch.Owner != null)
                                {
                                    PatchContainer.RemovePatchAt(patchInfo.Item2);
                                }
                            }
                            catch (Exception)
                            {
                                // Icky: Deleting notes copy isn't reflected in the UI
                            }

                            MessageBox.Show(ex.Message, this.CurrentCaption + " Failed", MessageBoxButton.OK);
                            cont();
                        });
                },
                () =>
                {
                    // undoMemento holds only the loops whose backup succeeded, while args keeps
                    // the full array for a redo.
                    CommandRouter.Instance.ActionHistory.LogExecutedAction(this, historyCaption, undoMemento, args, redoing);
                    OnPropertyChanged("CanExecute");

                    dlg.Close();

                    OnDeleteExecutedAsync(undoMemento);
                });
            }
            else
            {
                // Without a backup the current selection's indices are used, and descending order
                // again keeps the remaining indices valid while loops are removed.
                var order = this.PatchContainer.SelectedPatchesLogicalIndices.OrderByDescending(p => p).ToArray();

                string message;
                if (order.Count() == 1)
                    message = "Are you sure you want to permanently delete the loop " + PatchContainer.CurrentPatchViewModel.Name + "?";
                else
                    message = "Are you sure you want to permanently delete the selected loops?";

                // A JamList container skips the confirmation; any other container deletes only if
                // the user chooses OK.
                if ( PatchContainer is JamListViewModel || MessageBox.Show(message, "Undo Unavailable", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    foreach (var targetPatchIndex in order)
                    {
                        PatchContainer.RemovePatchAt(targetPatchIndex);
                    }

                    OnPropertyChanged("CanExecute");
                }
            }
        }

        /// <summary>
        /// This hook runs after a backed-up delete completes, and cut overrides it to also put the
        /// memento on the clipboard.
        /// </summary>
        protected virtual void OnDeleteExecutedAsync(object memento)
        {
            PatchContainer.UpdateCurrentAndSelectedPatches();
        }

        public override bool CanUndo(object stateMemento)
        {
            return true;
        }

        protected override void UndoInternal(object stateMemento)
        {
            // Ascending order rebuilds the original layout: loops removed from 5 and then 2 are
            // reinserted at 2 and then 5, and each recorded index is correct at the moment it is
            // used.
            var patchInfos = (stateMemento as IList<PatchTransferInfo>).OrderBy(i => i.Index);

            var dlg = new FileProgressDialog { ProgressIsIndeterminate = true, CancelMode = DialogCancelMode.Disallowed };
            dlg.Show();

            patchInfos.ForEachAsync((patchMemento, cont) =>
            {
                dlg.StatusText = "Restoring " + patchMemento.OriginalPatch.Name.Quoted() + " audio";
                RestoreCachedFiles(patchMemento.CachedFileInfos, patchMemento.OriginalAncestry, true,
                () =>
                {
                    // Replace in UI thread here.
                    PatchContainer.InsertOrReplacePatchAt(patchMemento.Index, patchMemento.OriginalPatch);
                    cont();
                }, ex =>
                 {
                   dlg.Close();
                   MessageBox.Show(ex.Message, "Undo " + CurrentCaption + " Failed", MessageBoxButton.OK);
               });
                    
                    
            }, dlg.Close);
        }
    }
}
