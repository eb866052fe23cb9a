using System;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Defines flags that reflect various update states of a JamPak, Patch or Phrase.
    /// For our purposes, unknown file access errors are not accounted for, so the
    /// states as defined here are mutually exclusive and straight forward.
    /// </summary>
    [Flags]
    public enum ModifiedStates : byte
    {
        /// <summary>
        /// 0x00: Default value before a value is calculated.
        /// </summary>
        DefaultEmpty = 0x00,

        /// <summary>
        /// 0x01: The object is new. No settings were loaded and no audio files are available.
        /// </summary>
        New = 0x01,

        /// <summary>
        /// 0x02: The object was loaded, but has not been modified.
        /// </summary>
        Unmodified = 0x02,

        /// <summary>
        /// 0x04: The object was loaded, but has not been modified, but its settings file is
        /// modified.
        /// </summary>
        SettingsModified = 0x04,

        /// <summary>
        /// 0x08: The object was loaded, but has not been modified, but its audio files are
        /// modified.
        /// </summary>
        AudioModified = 0x08,

        /// <summary>
        /// 0x0c: The object was loaded, but has not been modified, but its settings file as well as
        /// one of its audio files are modified.
        /// </summary>
        SettingsAndAudioModified = 0x0c,

        /// <summary>
        /// 0x0d: The file is new or has been modified.
        /// </summary>
        NewOrModified = 0x0d,

        /// <summary>
        /// 0x10: A sync of the object with the library is under way; the flag outlives a status
        /// recompute.
        /// </summary>
        SyncActive = 0x10,

        /// <summary>
        /// 0x20: The phrase was renamed; a later settings change does not overwrite it.
        /// </summary>
        NameModified = 0x20,

        /// <summary>
        /// 0x40: The object was removed.
        /// </summary>
        Removed = 0x40,

        /// <summary>
        /// The flags that only phrases carry.
        /// </summary>
        PhraseMask = NameModified | AudioModified,

        /// <summary>
        /// The object was added or imported, i.e. it is new.
        /// </summary>
        Added = New,
        Imported = New,

        /// <summary>
        /// The object's settings differ from its counterpart's.
        /// </summary>
        Modified = SettingsModified,

        /// <summary>
        /// The object's settings were saved by the device (settings version above 0).
        /// </summary>
        UnmodifiedWithSettings = SettingsModified,

        /// <summary>
        /// The object's audio was changed (audio version above 0).
        /// </summary>
        ModifiedAudio = AudioModified,
        AudioUpdated = AudioModified,
    }
}
