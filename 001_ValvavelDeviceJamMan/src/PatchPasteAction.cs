/*
 * Pasting reads the multi-loop clipboard records and writes each loop into the current container,
 * starting at the current loop's logical index. A local library gets unique copies, a JamList gets
 * the existing loop found through its recorded ancestry, and any other container gets a copy of
 * the loop's properties. Fixed-size containers back up the loop being overwritten and replace it
 * in place, while other containers append. Each pasted loop adds a PatchTransferInfo, and that
 * list is logged together with the source records and start index, which a redo replays instead of
 * reading the clipboard. Undo restores overwritten loops from their cached audio or removes
 * appended ones.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;
using System.Linq;

namespace Valvavel.Device.JamMan
{
    public sealed class PatchPasteAction : PhraseAudioDestructiveAction
    {
        public PatchPasteAction(PatchContainerViewModel patchContainer)
            : base(patchContainer)
        {
            // The check comes before subscribing, since CanExecute, Execute and the caption all
            // dereference the container.
            if (patchContainer == null)
                throw new ArgumentNullException();

            this.Command = AppCommands.Paste;

            // The static clipboard event references the proxy, which reaches this action only
            // through the weak listener. The static handler receives the instance and only
            // re-raises CanExecute.
            var proxy = new ClipboardListenerProxy();
            var weakListener = new WeakEventListener<PatchPasteAction, ClipboardListenerProxy, EventArgs>(this, proxy);
            proxy.ClipboardContentsChanged += weakListener.OnEvent;
            weakListener.OnEventAction = ClipboardProxy_ClipboardContentsChanged;
        }

        private static void ClipboardProxy_ClipboardContentsChanged(PatchPasteAction instance, object sender, EventArgs e)
        {
            instance.OnPropertyChanged("CanExecute");
        }

        private class ClipboardListenerProxy
        {
            public ClipboardListenerProxy()
            {
                Valvavel.WebApp.Framework.Clipboard.ContentsChanged += Clipboard_ContentsChanged;
            }
            private void Clipboard_ContentsChanged(Object sender, EventArgs e)
            {
                if ( ClipboardContentsChanged != null ) ClipboardContentsChanged(this, e);
            }
            public event EventHandler ClipboardContentsChanged;
        }

        public override bool CanExecute
        {
            get
            {
                    // Paste is only possible at a current loop, when the clipboard holds the
                    // multi-loop format written by copy and cut.
                    if (PatchContainer.CurrentPatch != null && Valvavel.WebApp.Framework.Clipboard.ContainsData("Valvavel.Device.JamMan.Patch-Multi"))
                    {
                        var cachedPatchInfo = (IList<PatchTransferInfo>)Valvavel.WebApp.Framework.Clipboard.GetData("Valvavel.Device.JamMan.Patch-Multi");
                        // The first ancestor is the hierarchy root. Only the first clipboard
                        // record's ancestry is used to locate the source container beneath that
                        // root.
                        var patchesRoot = PatchContainer.Model.GetAncestry( true ).First();
                        var sourceContainer = patchesRoot.FindDescendantOrSelf<IPatchContainer>(cachedPatchInfo.First().OriginalAncestry, true);

                        if (PatchContainer.Model.CanCopyPatchesFrom(sourceContainer))
                        {
                            // For a JamList target, at least one copied loop must still be found
                            // by ID in the source container.
                            if (PatchContainer is JamListViewModel)
                                return cachedPatchInfo.Any(p => sourceContainer.Patches.TryFindPatch(p.OriginalPatch.ID) != null);

                            return true;
                        }
                    }
                    return false;
            }
        }

        public override void Execute(object args)
        {
            // Need to (?) stop playback before doing this since artifacts can be present otherwise?
            ((MainPage)Application.Current.RootVisual).PlaybackMediaElement.Stop();

            IList<PatchTransferInfo> sourcePatchCacheInfos;
            var redoing = CommandRouter.Instance.ActionHistory.ExecutingRedo;
            var startPatchIndex = -1;

            // A redo replays the logged records and start index, so it skips the clipboard and the
            // overflow prompt.
            if (redoing)
            {
                var stateMemento = (Tuple<IList<PatchTransferInfo>, int>)args;
                sourcePatchCacheInfos = stateMemento.Item1;
                startPatchIndex = stateMemento.Item2;
            }
            else
            {
                sourcePatchCacheInfos = (IList<PatchTransferInfo>)Valvavel.WebApp.Framework.Clipboard.GetData("Valvavel.Device.JamMan.Patch-Multi");
                startPatchIndex = PatchContainer.CurrentPatchLogicalIndex;

                if (PatchContainer.IsFixedSize)
                {
                    // This counts the slots from the start index to the end. For example, 16 slots
                    // with a start of 13 leaves 3, so a clipboard of 5 loops is cut to its first 3
                    // if the user proceeds.
                    var availablePasteLocations = PatchContainer.Model.Patches.Count - startPatchIndex;
                    if (sourcePatchCacheInfos.Count > availablePasteLocations)
                    {
                        if (MessageBox.Show("There are too many loops on the clipboard to paste at the selected location. If you proceed some loops will not be included.", "Paste Warning", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                        {
                            return;
                        }
                        else
                        {
                            sourcePatchCacheInfos = sourcePatchCacheInfos.Take(availablePasteLocations).ToArray();
                        }
                    }
                }
            }

            var pasteIndex = startPatchIndex;

            var patchesRoot = PatchContainer.Model.GetAncestry( true).First();
            var sourceContainer = patchesRoot.FindDescendantOrSelf<IPatchContainer>(sourcePatchCacheInfos.First().OriginalAncestry, true);

            // newPatch and oldPatch are reassigned for each record and read by the replace
            // closure. pasteIndex advances only after a fixed-size replacement.
            Patch newPatch = null;
            Patch oldPatch = null;
            FileProgressDialog dlg = null;
            var pastedPatchInfo = new List<PatchTransferInfo>();

            // Shared by every async step. It closes the progress dialog, logs the loops already
            // pasted so they can be undone, and reports the error. The remaining loops are not
            // processed, because their continuation is never called.
            Action<Exception> failureHandler = ex =>
            {
                if (dlg != null)
                    dlg.Close();

                // Only the first pastedPatchInfo.Count source records go into the redo argument,
                // for example 2 of 5, which matches the loops that were actually pasted.
                if (pastedPatchInfo.Count > 0)
                    CommandRouter.Instance.ActionHistory.LogExecutedAction(this, CurrentCaption, pastedPatchInfo,
                        new Tuple<IList<PatchTransferInfo>, int>(sourcePatchCacheInfos.Take(pastedPatchInfo.Count).ToList(), startPatchIndex), redoing);

                MessageBox.Show(ex.FormatExceptionMessage("Unable to copy loop."), this.CurrentCaption + " Failed", MessageBoxButton.OK);
            };

            // This is the last step for one loop: it resolves the audio sources, renames the new
            // loop through GetDuplicatedPatchName, writes the loop into the container and then
            // calls done.
            Action<PatchTransferInfo, Action> replace = (sourcePatchCacheInfo, done) =>
            {
                // Each file is read from its cache path if cut or delete cached it, and otherwise
                // from the source container's file system.
                var sourcePatchAudioFilePaths = sourcePatchCacheInfo.CachedFileInfos.Select(c => c.GetCurrentFsPath(sourceContainer.FileSystem)).ToArray();
                newPatch.Name = PatchContainer.Model.GetDuplicatedPatchName(newPatch.Name);

                if (PatchContainer.IsFixedSize)
                {
                    dlg.StatusText = "Backing up " + oldPatch.Name.Quoted() + " audio";
                    // The overwritten loop's audio is moved to the cache first so undo can put it
                    // back. The replacement then converts the source audio from the format
                    // recorded on the clipboard.
                    MoveAudioFilesToLocalCache(oldPatch, true,
                        fileCacheInfos =>
                        {
                            dlg.StatusText = "Copying " + newPatch.Name.Quoted() + " audio";
                            PatchContainer.ReplacePatchAsync(pasteIndex, newPatch, sourcePatchAudioFilePaths, AudioFileTransferOp.ConvertAndCopy, sourcePatchCacheInfo.AudioFileFormat, false,
                                () =>
                                {
                                    // Here OriginalPatch is the overwritten loop, not the source,
                                    // and Index is its slot, which is what undo writes back.
                                    var wasSaved = new PatchTransferInfo
                                    {
                                        CachedFileInfos = fileCacheInfos.ToArray(),
                                        Index = pasteIndex,
                                        OriginalPatch = oldPatch,
                                        OriginalAncestry = ((IHierarchyMember)newPatch).GetAncestryIDs( false).ToArray(),
                                        ReplacementPatch = newPatch,
                                        AudioFileFormat = PatchContainer.Model.NativeAudioFormat,
                                    };
                                    pastedPatchInfo.Add(wasSaved);

                                    pasteIndex++;
                                    done();
                                }, failureHandler);
                        },
                        failureHandler);
                }
                else
                {
                    // An appended loop needs only ReplacementPatch, which is the loop undo
                    // removes; the record is added before the asynchronous add finishes.
                    var was = new PatchTransferInfo
                    {
                        ReplacementPatch = newPatch
                    };
                    pastedPatchInfo.Add(was);

                    PatchContainer.AddPatchAsync(newPatch, sourcePatchAudioFilePaths, () =>
                    {
                        done();
                    }, failureHandler);
                }
            };

            dlg = new FileProgressDialog { ProgressIsIndeterminate = true, CancelMode = DialogCancelMode.Disallowed, Title = "Copying Files" };

            // The prompt comes after the dialog is created but before anything is shown or
            // changed, so cancelling leaves no side effects. A redo replays without it.
            if (!redoing && this.PatchContainer is LocalLibraryViewModel)
                if (MessageBox.Show("Pasting these loops into your library will create unique copies. Do you want to proceed?", "Paste a Loop", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                    return;

            sourcePatchCacheInfos.ForEachAsync((sourcePatchCacheInfo, cont) =>
            {
                // newPatch is cleared for each record, so a loop from the previous record is never
                // reused.
                newPatch = null;

                var originalPatch = sourcePatchCacheInfo.OriginalPatch;
                dlg.StatusText = "Copying " + originalPatch.Name.Quoted();

                // As a concession for history/undo (for now) the index of the original patch is stored so insert position can be reasonably computed on redo.
                oldPatch = PatchContainer.Model.Patches[pasteIndex];

                // A local library gets a new loop with unique properties. A JamList gets the
                // existing source loop, looked up by ID under this record's own ancestry. Any
                // other container gets a fresh loop of its own with copied properties.
                if (this.PatchContainer is LocalLibraryViewModel)
                {
                    if (newPatch == null)
                        newPatch = new Patch();

                    dlg.Show();
                    newPatch.IntegrateFromAsync(originalPatch, IntegrationAction.CopyPropertiesAsUnique, () =>
                    {
                        replace(sourcePatchCacheInfo, cont);
                    }, ex =>
                    {
                        MessageBox.Show(ex.Message, this.CurrentCaption + " Failed", MessageBoxButton.OK);
                        dlg.Close();
                    });
                }
                else if (this.PatchContainer is JamListViewModel)
                {
                    dlg.Show();
                    var patchSourceContainer = patchesRoot.FindDescendantOrSelf<IPatchContainer>(sourcePatchCacheInfo.OriginalAncestry, true);
                    var patch = (Patch)((IHierarchyMember)patchSourceContainer).FindDescendantOrSelf<Patch>(new Guid[] { originalPatch.ID}, false);
                    if (newPatch == null)
                        newPatch = patch;

                    // A copied loop that no longer exists in its source is skipped.
                    if (newPatch == null)
                        cont();
                    else
                        replace( sourcePatchCacheInfo, cont);
                }
                else
                {
                    dlg.Show();

                    if (newPatch == null)
                    {
                        var sourcePatchCopy = PatchContainer.Model.CreatePatch();

                        sourcePatchCopy.IntegrateFromAsync(originalPatch, IntegrationAction.CopyProperties, () =>
                        {
                            newPatch = sourcePatchCopy;
                            replace(sourcePatchCacheInfo, cont);
                        }, failureHandler);
                    }
                    else
                    {
                        replace(sourcePatchCacheInfo, cont);
                    }
                }
            },
            () =>
            {
                dlg.Close();
                // The whole source list and the start index become the redo argument, while
                // pastedPatchInfo serves as the undo memento.
                var stateMemento = new Tuple<IList<PatchTransferInfo>, int>(sourcePatchCacheInfos, startPatchIndex);
                CommandRouter.Instance.ActionHistory.LogExecutedAction(this, CurrentCaption, pastedPatchInfo, stateMemento, redoing);
            });
        }

        protected override void UndoInternal(object stateMemento)
        {
            // Need to (?) stop playback before doing this since artifacts can be present otherwise?
            ((MainPage)Application.Current.RootVisual).PlaybackMediaElement.Stop();

            // Records are undone in paste order; fixed-size slots are assigned back directly by
            // index, so the order of the records does not change the result.
            var patchInfos = (IList<PatchTransferInfo>)stateMemento;
            var dlg = new FileProgressDialog { ProgressIsIndeterminate = true, CancelMode = DialogCancelMode.Disallowed, Title = "Restoring Files" };
            dlg.Show();

            patchInfos.ForEachAsync( (patchInfo, cont) =>
            {
                if (PatchContainer.IsFixedSize)
                {
                    dlg.StatusText = "Restoring " + patchInfo.OriginalPatch.Name.Quoted() + " audio";
                    RestoreCachedFiles(patchInfo.CachedFileInfos, patchInfo.OriginalAncestry, true
                        , () =>
                        {
                            PatchContainer.Model.Patches[patchInfo.Index] = patchInfo.OriginalPatch;
                            cont();
                        }, ex =>
                        {
                           dlg.Close();
                           MessageBox.Show(ex.FormatExceptionMessage("Unable to undo loop paste."), this.CurrentCaption + " Failed", MessageBoxButton.OK);
                        });
                }
                else
                {
                    // Removal is by reference, so an appended loop is found wherever it now sits.
                    PatchContainer.Model.Patches.Remove(patchInfo.ReplacementPatch);

                    cont();
                }
            },
            dlg.Close);
        }

        public override bool CanUndo(object stateMemento)
        {
            return true;
        }

        /// <summary>
        /// When paste is possible, the caption template is filled with the current loop's quoted
        /// name; otherwise the bare template is returned.
        /// </summary>
        public override string CurrentCaption
        {
            get
            {
                // The SelectedPatches list may being populated when this is called so rely only on CurrentPatch.
                if (this.CanExecute && PatchContainer.CurrentPatch != null)
                    return string.Format(Command.DefaultCaption, PatchContainer.CurrentPatch.Name.Quoted());

                return Command.DefaultCaption;
            }
        }
    }
}
