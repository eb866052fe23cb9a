namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Defines equates for actions that transfer audio files.
    /// </summary>
    public enum AudioFileTransferOp
    {
        /// <summary>
        /// The audio file is being copied and converted to the current compression mode of 
        /// the target.
        /// </summary>
        ConvertAndCopy,

        /// <summary>
        /// The audio file is being restored from another PC, such as during PC sync. It is
        /// being copied back to the target in order to restore its native state.
        /// </summary>
        Restore,
    }
}
