namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Defines the possible types of device media integration actions.
    /// </summary>
    public enum IntegrationAction
    {
        /// <summary>
        /// Create new PC media from device and vice-versa, and update existing PC media
        /// to match the corresponding device media. When performed on a device media object,
        /// creates new PC media.
        /// </summary>
        Synchronize,

        /// <summary>
        /// Update existing PC media to match corresponding device media, but only when such
        /// PC media already exists. Additional settings may also be transferred from device
        /// to PC.
        /// </summary>
        CopyProperties,

        /// <summary>
        /// Identical to <see cref="IntegrationAction.CopyProperties" /> except that device media
        /// will no be association with an existing PC media if it not already associated. This
        /// creates new PC media when it doesn't exist.
        /// </summary>
        CopyPropertiesAsUnique,

        /// <summary>
        /// Identical to <see cref="IntegrationAction.CopyProperties" /> except that device media
        /// not associated with an existing PC media will be associated with a new PC media. This
        /// creates new PC media when it doesn't exist.
        /// </summary>
        CopyAll,

        /// <summary>
        /// Identical to <see cref="IntegrationAction.CopyProperties" /> except that device media
        /// not associated with an existing PC media will be associated with a new PC media, and that
        /// audio files will not be converted but merely copied. This creates new PC media when it
        /// doesn't exist.
        /// </summary>
        CopyAllAsUnique,

        /// <summary>
        /// Copies the properties, and the audio only where the source's audio was updated or is new.
        /// </summary>
        CopySelectivelyWithAudio,
    }
}
