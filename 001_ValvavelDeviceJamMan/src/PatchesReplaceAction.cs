using System;
using System.Collections.Generic;
using System.Linq;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;
using System.Windows;


namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Replaces patches in the current container with copies of other patches: it backs up each
    /// target's audio to a local cache and records mementos so that undo can put the original
    /// patches and their audio back.
    /// </summary>
    public sealed class PatchesReplaceAction : PhraseAudioDestructiveAction
    {
        public PatchesReplaceAction(PatchContainerViewModel patchContainer)
            : base(patchContainer)
        {
            // CUSTOM: set the patch replace app command
            Command = AppCommands.GetCommand("ReplaceLoops");
        }

        #region ICommandAction Members

        public override bool CanExecute
        {
            get 
            {
                return true;
            }
        }

        /// <summary>
        /// Args must be a sequence of PatchTransferInfo. Items are handled one after another: each
        /// item calls cont when it finishes, and the final callback logs the action with the
        /// collected mementos. The redo flag is read once, before any async work.
        /// </summary>
        public override void Execute(object args)
        {
            if (args == null) throw new ArgumentNullException("args");
            bool redoing = CommandRouter.Instance.ActionHistory.ExecutingRedo;
            var transferInfos = (IEnumerable<PatchTransferInfo>)args;
            var patchMementos = new List<PatchTransferInfo>();

            var dlg = new FileProgressDialog();
            // Each transfer advances progress twice, once after the backup and once after the
            // replace, so three transfers give a maximum of 6. A single transfer shows an
            // indeterminate bar instead.
            if (transferInfos.Count() == 1)
            {
                dlg.ProgressIsIndeterminate = true;
            } else
            {
                // Two "steps" per transfer, so Count()*2.
                dlg.ProgressMax = transferInfos.Count() * 2;
            }
            dlg.Title = "Copying Files";
            dlg.CancelMode = DialogCancelMode.Disallowed;
            dlg.Show();
            
            // Shared by every async step. It closes the dialog and reports the error, and it does
            // not call cont.
            Action<Exception> failureHandler = ex =>
            {
                dlg.Close();
                MessageBox.Show(ex.FormatExceptionMessage("Unable to copy loop."),
                    CurrentCaption + " Failed", MessageBoxButton.OK);
            };

            // Get the root patch container for convenience.
            var patchesRoot = PatchContainer.Model.GetAncestry(true).First();

            transferInfos.ForEachAsync((patchInfo, cont) =>
            {
                // Find the source patch.
                var sourcePatchContainer = 
                    patchesRoot.FindDescendantOrSelf<IPatchContainer>(patchInfo.OriginalAncestry, true);
                // OriginalIndex indexes the source container, while Index indexes this action's
                // container.
                var sourcePatch = sourcePatchContainer.Patches[patchInfo.OriginalIndex];

                int targetIndex = patchInfo.Index;
                var targetPatch = PatchContainer.Model.Patches[targetIndex];

                dlg.StatusText = "Backing up " + targetPatch.Name + " audio";

                // The cache infos passed to the callback go into the memento, because undo
                // restores the target's audio from those files.
                MoveAudioFilesToLocalCache(targetPatch, true, 
                    patchFileCacheInfos =>
                    {
                        dlg.ProgressValue += 1;
                        
                        Patch sourcePatchCopy = null;
                        // This closure reads sourcePatchCopy when it is called, not when it is
                        // defined, so both branches below assign the variable before calling it.
                        Action doReplace = delegate
                        {
                            // NOTE: do not dispose the patch that is being replaced, as it may
                            //       need to be restored by the undo stack.
                            var mem = new PatchTransferInfo
                            {
                                OriginalPatch = targetPatch,
                                ReplacementPatch = sourcePatchCopy,
                                Index = targetIndex,
                                CachedFileInfos = patchFileCacheInfos.ToArray()
                            };
                            // The memento is stored before the replace starts. It keeps the
                            // original patch so the undo stack can reinsert it.
                            patchMementos.Add(mem);

                            dlg.StatusText = "Copying " + sourcePatch.Name;

                            PatchContainer.ReplacePatchAsync(targetIndex, sourcePatchCopy,
                                sourcePatch.GetActualPhraseAudioFilePaths(), AudioFileTransferOp.ConvertAndCopy,
                                new AudioFormat(), false, delegate
                                {
                                    dlg.ProgressValue += 1;
                                    cont();
                                },
                                failureHandler);
                        };

                        // CUSTOM: copy the actual patch if replacing in the loop list (JamList).
                        // Otherwise, copy the patch metadata only, and use the
                        // existing audio phrase files.
                        if (PatchContainer is JamListViewModel)
                        {
                            sourcePatchCopy = sourcePatch;
                            doReplace();
                        } else
                        {
                            sourcePatchCopy = PatchContainer.Model.CreatePatch();
                            sourcePatchCopy.IntegrateFromAsync(sourcePatch, 
                                IntegrationAction.CopyPropertiesAsUnique, doReplace,
                                failureHandler);
                        }
                    },
                failureHandler);
            },
            () =>
            {
                // NOTE: keep in mind that patches are removed from a given container when replaced!
                //       the removed (old) patch typically is added to a special "purgatory" container
                //       until it can be safely disposed.

                var state = patchMementos;
                // Logging happens only after every item has finished. The memento list becomes the
                // undo state, and the original args are kept alongside it.
                CommandRouter.Instance.ActionHistory.LogExecutedAction(this, CurrentCaption, state, args, redoing);

                dlg.Close();
            });
        }

        public override bool CanUndo(object stateMemento)
        {
            return true;
        }

        protected override void UndoInternal(object stateMemento)
        {
            // This is the memento list that Execute built and logged as state.
            var patchMementos = (IEnumerable<PatchTransferInfo>)stateMemento;

            var dlg = new FileProgressDialog();
            if (patchMementos.Count() == 1)
            {
                dlg.ProgressIsIndeterminate = true;
            }
            else
            {
                // Undo does one replace per memento, so there is one progress step each, unlike
                // the two steps in Execute.
                dlg.ProgressMax = patchMementos.Count();
            }
            dlg.CancelMode = DialogCancelMode.Disallowed;
            dlg.Show();

            int targetPatchIndex = -1;

            Action<Exception> failureHandler = ex =>
                {
                    dlg.Close();
                    string msg = ex.FormatExceptionMessage("Loop copy could not be completed.");
                    MessageBox.Show(msg, CurrentCaption + " Failed", MessageBoxButton.OK);
                };

            patchMementos.ForEachAsync((patchMemento, cont) =>
            {
                var originalPatch = patchMemento.OriginalPatch;
                // The same container index that was replaced in Execute receives the original
                // patch again.
                targetPatchIndex = patchMemento.Index;
                var currentPatch = PatchContainer.Model.Patches[targetPatchIndex];

                dlg.StatusText = "Restoring " + originalPatch.Name + " audio";

                // The cached backup files are turned back into file-system paths and copied with
                // the Restore operation rather than ConvertAndCopy.
                var filesystemPaths = patchMemento.CachedFileInfos.Select(c => c.GetCurrentFsPath(null));
                PatchContainer.ReplacePatchAsync(targetPatchIndex, originalPatch,
                     filesystemPaths.ToArray(), AudioFileTransferOp.Restore, new AudioFormat(), false,
                    delegate
                    {
                        dlg.ProgressValue += 1;
                        cont();
                    },
                    failureHandler);
            },
            () =>
                {
                    dlg.Close();
                });
        }

        public override string CurrentCaption
        {
            // The caption comes from the ReplaceLoops command set in the constructor, and it is
            // used in the logged action and in error titles.
            get { return Command.DefaultCaption; }
        }

        #endregion
    }

    /// <summary>
    /// Helper for asynchronous operations using files.
    /// </summary>
    public struct FileSystemPath
    {
        /// <summary>
        /// Pairs a file system with a path in that file system. Both parts are needed for the value
        /// to count as non-null.
        /// </summary>
        private FileSystem _fileSystem;
        private string _path;

        public bool IsNull
        {
            // An empty path counts as null in the same way as a missing file system or a null
            // string.
            get { return _fileSystem == null || string.IsNullOrEmpty(_path); }
        }

        public FileSystemPath(FileSystem fileSystem, string path)
        {
            _fileSystem = fileSystem;
            _path = path;
        }

        public FileSystem FileSystem
        {
            get { return _fileSystem; }
        }

        public string Path
        {
            get { return _path; }
        }

        /// <summary>
        /// Throws if the value is null. Otherwise it returns a new value with the same file system,
        /// whose path is joined by that file system's own CombinePaths.
        /// </summary>
        public FileSystemPath AppendPath(string pathSegment)
        {
            if (IsNull) throw new InvalidOperationException("The object contains a null path");

            return new FileSystemPath(FileSystem, FileSystem.CombinePaths(Path, pathSegment));
        }

        /// <summary>
        /// The default struct has both fields null, so IsNull is true for this value.
        /// </summary>
        public static FileSystemPath Null = new FileSystemPath();
    }
}
