/*
 * Copying puts each selected loop on the shared clipboard under the multi-loop format and touches
 * no audio. Each loop becomes a PatchTransferInfo holding the loop, the IDs of its container
 * ancestry, the paths of its phrase audio files and the container's native audio format.
 * FileCacheInfo pairs an audio file's original path with an optional local cache path, and
 * GetCurrentFsPath picks which of the two a later paste reads. Delete and cut build the same
 * records when they back up audio, so paste and undo can read records from any of these actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Valvavel.WebApp.Framework;
using System.Linq;
using System.Windows;

namespace Valvavel.Device.JamMan
{
    [System.Runtime.Serialization.KnownType(typeof(JamManPatch))]
    public class PatchTransferInfo
    {
        /// <summary>
        /// Both indices start at -1, so a record that was never given a slot, such as one made by
        /// copy, carries no usable position.
        /// </summary>
        public PatchTransferInfo()
        {
            OriginalIndex = -1;
            Index = -1;
        }
        /// <summary>
        /// Path to container (JamMan or JamList) the loop was originally copied from.
        /// </summary>
        public Guid[] OriginalAncestry { get; set; }
        public Patch OriginalPatch { get; set; }
        public int OriginalIndex { get; set; }
        public Patch ReplacementPatch { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// There is one entry per phrase audio file; copy fills only OriginalPath, so paste reads
        /// those files straight from the source container's file system.
        /// </summary>
        public FileCacheInfo[] CachedFileInfos { get; set; }
        public AudioFormat AudioFileFormat { get; set; }
    }

    public struct FileCacheInfo
    {
        public string OriginalPath { get; set; }
        public string LocalCachePath { get; set; }

        public FileSystemPath GetCurrentFsPath(Valvavel.WebApp.Framework.Greenglass.FileSystem originalPathFs)
        {
            // A cached copy takes priority and is resolved on the host end point's file system
            // rather than the container's, as for audio backed up before a delete.
            if (LocalCachePath != null)
                return new FileSystemPath(((Valvavel.WebApp.Framework.Greenglass.EndPoint)Valvavel.WebApp.Framework.Greenglass.DesktopIntegrationManager.Instance.HostEndPoint).FileSystem, LocalCachePath);

            return new FileSystemPath(originalPathFs, OriginalPath);
        }
    }

    public sealed class PatchCopyAction : PatchContainerMonitoringAction
    {
        public PatchCopyAction(PatchContainerViewModel patchContainer)
            : base(patchContainer)
        {
            this.Command = AppCommands.Copy;
        }

        public override bool CanExecute
        {
            get
            {
                return (PatchContainer.CurrentPatch != null && PatchContainer.CurrentPatch.ShallowModifiedStatus != ModifiedStates.DefaultEmpty);
            }
        }
       
        protected override object ExecuteCore(ref object args)
        {
            var cacheInfos = new List<PatchTransferInfo>();

            foreach (var patch in this.PatchContainer.SelectedPatches)
            {
                // Paste uses these ancestry IDs to find the source container again by searching
                // down from the hierarchy root.
                var originalAncestry = ((IHierarchyMember)patch).GetAncestryIDs(false).ToArray();
                var localCacheInfo = patch.GetActualPhraseAudioFilePaths().Select(p => new FileCacheInfo { OriginalPath = p.Path });

                var patchInfo = new PatchTransferInfo
                {
                    OriginalPatch = patch,
                    OriginalAncestry = originalAncestry,
                    CachedFileInfos = localCacheInfo.ToArray(),
                    AudioFileFormat = this.PatchContainer.Model.NativeAudioFormat,
                };
                cacheInfos.Add(patchInfo);
            }

            // This is the same format name that cut writes and that paste checks for.
            Valvavel.WebApp.Framework.Clipboard.SetData( "Valvavel.Device.JamMan.Patch-Multi", cacheInfos);

            return null;
        }

        public override bool CanUndo(object stateMemento)
        {
            // Copy changes nothing in the container, so it offers no undo and UndoInternal is not
            // expected to run.
            return false;
        }

        protected override void UndoInternal(object stateMemento)
        {
            throw new InvalidOperationException();
        }
    }
}
