using System;
using System.Collections.ObjectModel;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Represents an object that encapsulates a collection of Patch objects.
    /// </summary>
    public interface IPatchContainer : IHierarchyMember
    {
        /// <summary>
        /// Gets the collection of patches separate from the patch container.
        /// </summary>
        ObservableCollection<Patch> Patches { get; }

        /// <summary>
        /// Gets a value indicating whether a patch can be added to or removed from the patch container.
        /// </summary>
        bool IsFixedSize { get; }

        /// <summary>
        /// Gets the friendly name for the patch container type.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the FileSystem that underlies this object.
        /// </summary>
        FileSystem FileSystem { get; }

        /// <summary>
        /// Gets the base folder path the PC files for this container will be stored to and from.
        /// </summary>
        string FolderPath { get; }

        /// <summary>
        /// Gets the AudioFormat that reflects the format of that audio this container is capable
        /// of storing at its maximum available media quality setting. This is atypical of general
        /// media handling.
        /// </summary>
        AudioFormat NativeAudioFormat { get; }

        /// <summary>
        /// False means the container ignores StopMode when it stores patches.
        /// </summary>
        bool SupportsStopModes { get; }

        /// <summary>
        /// False means IsPlaybackReversed has no effect in this container.
        /// </summary>
        bool SupportsReversePlayback { get; }

        /// <summary>
        /// Returns an available patch name, modifying the proposed name if necessary to avoid duplication.
        /// </summary>
        /// <param name="proposedName">Patch name use for testing name availability.</param>
        /// <returns>If the proposed name is not duplicated, it is returned; otherwise a name that
        /// is not duplicated is returned.</returns>
        string GetDuplicatedPatchName(string proposedName);

        /// <summary>
        /// Creates a new device-specific patch instance, but does not add it to the collection.
        /// </summary>
        Patch CreatePatch();

        /// <summary>
        /// Gets a value indicating whether the current collection is compatible with, and can
        /// copy patches from, the specified IPatchCollection.
        /// </summary>
        /// <param name="source">The source patch container to copy patches from.</param>
        /// <returns><c>true</c> if all patches in the source are compatible and can be copied; otherwise <c>false</c></returns>
        bool CanCopyPatchesFrom(IPatchContainer source);

        /// <summary>
        /// Asynchronously copies the existing patches from the specified IPatchCollection into this one.
        /// </summary>
        /// <param name="source">The source patch container to copy patches from.</param>
        /// <param name="completionHandler">Callback method that handles successful completion of the operation.</param>
        /// <param name="errorHandler">Callback method that handles a failed completion of the operation.</param>
        /// <param name="progressCallback">Callback to a method that informs the running process of the completion percentage
        /// of the current task, and checks if the user has indicated they want to cancel. This is checked only when it's safe
        /// to cancel the operation in order to return devices and files to a valid closed state.</param>
        void CopyPatchesFromAsync(IPatchContainer source, Action completionHandler, Action<Exception> errorHandler, Func<string, double, bool> progressCallback);

        /// <summary>
        /// Returns the full path to the currently required PCM audio source file for the
        /// specified Phrase object.
        /// </summary>
        /// <param name="phrase">The phrase whose current audio file is to be queried.</param>
        /// <returns>The full path of the current audio file. If this container doesn't yet
        /// have a registered file for the phrase, the full path to an anticipated file name is returned.</returns>
        FileSystemPath GetCurrentPhraseAudioFilePath(Phrase phrase);
    }
}
