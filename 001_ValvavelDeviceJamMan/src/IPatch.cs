using System;
using System.Collections.ObjectModel;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Represents an object that is the user-interoperable representation of a JamMan patch.
    /// </summary>
    public interface IPatch
    {
        /// <summary>
        /// Gets or sets the patch name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets the playback duration. This is the length of the first Phrase, or TimeSpan.Zero
        /// if the first Phrase doesn't exist.
        /// </summary>
        TimeSpan Length { get; }

        /// <summary>
        /// Gets or sets a description of the patch.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets the patch Genre.
        /// </summary>
        Genre Genre { get; set; }

        /// <summary>
        /// Gets or sets the artist.
        /// </summary>
        string Artist { get; set; }

        /// <summary>
        /// Gets or sets the hotPAK rating. This is the only field that can be changed when the patch
        /// is edited directly on the JamMan, so this field and the AgeStamp are used to determine
        /// the modified status. This value is implicitly constrained to a range of 0 to 10.
        /// </summary>
        double Rating { get; set; }

        /// <summary>
        /// Gets or sets the playback mode used when the playback sequence completes.
        /// </summary>
        StopMode StopMode { get; set; }

        /// <summary>
        /// Gets or sets the rhythm type to be used by the metronome and other rhythmic functions.
        /// </summary>
        RhythmType RhythmType { get; set; }

        /// <summary>
        /// Gets or sets a semicolon-delimited string of tags. The property setter
        /// overwrites the existing collection.
        /// </summary>
        string TagsAsString { get; set; }

        /// <summary>
        /// Returns the date the patch content was updated to match this patch using a
        /// local-to-jam pak operation. Null if this patch has never been updated.
        /// </summary>
        DateTime? LastSyncDate { get; }

        /// <summary>
        /// Gets the collection of phrases this patch contains.
        /// </summary>
        ObservableCollection<IPhrase> Phrases { get; }

        /// <summary>
        /// Gets the modified status of the patch, excluding modifications to subordinate objects.
        /// </summary>
        ModifiedStates ShallowModifiedStatus { get; }

        /// <summary>
        /// Gets the modified status of the patch, including modifications to subordinate objects.
        /// </summary>
        ModifiedStates DeepModifiedStatus { get; }
    }
}
