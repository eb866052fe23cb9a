using System;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Represents an object that is the user-interoperable representation of a JamMan phrase.
    /// </summary>
    public interface IPhrase : IOwnable<IPatch>
    {
        /// <summary>
        /// Gets or sets the filename (without path) of the imported PCM audio file, which
        /// may be null of no audio file has been imported. This element does not appear on
        /// the card name template, and instead passed with the phrase binary data.
        /// </summary>
        string OriginalAudioFileName { get; set; }

        /// <summary>
        /// Gets or sets the number of beats per measure.
        /// </summary>
        int BeatsPerMeasure { get; set; }

        /// <summary>
        /// Gets or sets the length of the Phrase, which reflects a multiple of the loop length
        /// specified by the Multiplier.
        /// </summary>
        TimeSpan Length { get; set; }

        /// <summary>
        /// Gets or sets the RepeatMode.
        /// </summary>
        RepeatMode RepeatMode { get; set; }

        /// <summary>
        /// Gets or sets a user-specified description of the phrase.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets the date and time the underlying PCM / AudioFileReader object was changed
        /// in a way that required binary data to be regenerated.
        /// </summary>
        DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Gets or sets the tempo that the original audio file was recorded at.
        /// </summary>
        float NativeTempo { get; set; }

        /// <summary>
        /// Only takes effect in containers whose SupportsReversePlayback is true.
        /// </summary>
        bool IsPlaybackReversed { get; set; }

        /// <summary>
        /// Gets the modified status of the phrase.
        /// </summary>
        ModifiedStates ModifiedStatus { get; }
    }
}
