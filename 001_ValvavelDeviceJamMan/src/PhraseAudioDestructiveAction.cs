/*
 * Base for actions that alter phrase audio, moving a patch's audio files to a local temporary
 * cache and later moving them back to their original container. Both operations walk their items
 * one at a time, starting the next asynchronous move only from the previous move's completion
 * callback, and they report through success and failure handlers instead of return values. The
 * list built by the first method is meant as input to the second, with the same ignoreIfReference
 * flag, so that both skip reference lists alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

using WAVMss;

#pragma warning disable 618

namespace Valvavel.Device.JamMan
{
  public abstract class PhraseAudioDestructiveAction : PatchContainerMonitoringAction
  {
    public PhraseAudioDestructiveAction ( PatchContainerViewModel patchContainer) : base (patchContainer) {}

    /// <summary>
    /// Sealed so that it throws, which means subclasses cannot use the synchronous execute path.
    /// </summary>
    protected sealed override object ExecuteCore ( ref object args)
    { throw new NotSupportedException (); }

    public void MoveAudioFilesToLocalCache ( Patch patch, bool ignoreIfReference, Action<IList<FileCacheInfo>> successHandler, Action<Exception> failureHandler)
    {
      // Empty loops (DefaultEmpty), and reference lists when asked to ignore them, keep their
      // files in place; entries carry a null cache path.
      if ((ignoreIfReference && PatchContainer is JamListViewModel) || patch.ShallowModifiedStatus == ModifiedStates.DefaultEmpty) {
        var relevantFiles = from p in patch.GetActualPhraseAudioFilePaths () select new FileCacheInfo { OriginalPath = p.Path, LocalCachePath = null };
        successHandler (relevantFiles.ToArray ());
        return;
      }
      // The enumerator and the result list are shared by every pass of the recursive iterateFiles
      // closure, so results keep phrase order, with an all-null entry for each phrase that lacks
      // audio.
      var phrasesEnum = patch.Phrases.GetEnumerator ();
      var resultFileCacheInfos = new List<FileCacheInfo> ();;
      // the list of IDs for the patch that ancestors the container of the original audio
      ((IHierarchyMember) patch).GetAncestryIDs (false).ToArray ();
      Action iterateFiles = null;
      iterateFiles = () => {
        if (phrasesEnum.MoveNext ()) {
          var phrase = (Phrase)phrasesEnum.Current;
          if (! phrase.HasAudio) {
            resultFileCacheInfos.Add (new FileCacheInfo { OriginalPath = null, LocalCachePath = null});
            iterateFiles ();
            return;
          }
          var filePath = phrase.AudioFilePath;
          // move from original to local, typically with prompts from the user
          var localFS = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
          // Keeps the text after the last dot, so "loop.wav" yields a temporary file name ending
          // in ".wav".
          var origFileExtensions = filePath.Path.Split ('.').Last ();
          var tempFilePath = AppSettings.Instance.CreateLocalTempFileName ('.' + origFileExtensions);
          // A failed move calls failureHandler and stops the walk; files already moved stay in the
          // local cache and the success handler is never called.
          FileSystem.MoveFileAsync (
            filePath.FileSystem, filePath.Path,
            localFS, tempFilePath,
            true,
            () => {
              resultFileCacheInfos.Add (new FileCacheInfo { OriginalPath = filePath.Path, LocalCachePath = tempFilePath});
              iterateFiles ();
            },
            ex => failureHandler(ex),
            Deployment.Current.Dispatcher);
        }
        else {
          successHandler (resultFileCacheInfos);
        }
      };
      iterateFiles ();
    }

    public void RestoreCachedFiles ( IEnumerable<FileCacheInfo> fileCacheInfo, IEnumerable<Guid> originalContainerAncesty, bool ignoreIfReference, Action successHandler, Action<Exception> failureHandler)
    {
      // patchesRoot is the first entry of the container model's ancestry; original containers are
      // found beneath it by their ancestry IDs.
      var patchesRoot = this.PatchContainer.Model.GetAncestry (true).First ();
      if (ignoreIfReference && PatchContainer is JamListViewModel) {
        successHandler ();
        return;
      }
      var localFS = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
      var fileCacheInfosEnum = fileCacheInfo.GetEnumerator ();
      Action iterateFiles = null;
      iterateFiles = () => {
        if (fileCacheInfosEnum.MoveNext ()) {
          var info = fileCacheInfosEnum.Current;
          // Entries with no original path or no cache path were never moved, either placeholders
          // or files left in place.
          if (string.IsNullOrEmpty (info.OriginalPath) || info.LocalCachePath == null) {
            iterateFiles ();
            return;
          }
          // The container is looked up again for every file, and its file system supplies the
          // destination for the move back.
          var origContainer = patchesRoot.FindDescendantOrSelf<IPatchContainer> (originalContainerAncesty, true);
          var originalFilePath = new FileSystemPath (origContainer.FileSystem, info.OriginalPath);
          FileSystem.MoveFileAsync (
              localFS, info.LocalCachePath,
              originalFilePath.FileSystem, originalFilePath.Path,
              true,
              () => iterateFiles (),
              ex => failureHandler(ex),
              Deployment.Current.Dispatcher);
        }
        else {
          successHandler ();
        }
      };
      iterateFiles ();
    }
  }
}
