namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Defines equates for levels.
    /// </summary>
    public enum LevelFunction
    {
        /// <summary>
        /// None is 0, the default, meaning no level change.
        /// </summary>
        None,
        Normalize,
        Attenuate3dB,
        Attenuate6dB,
    }
}
