/*
 * Declares five enumerations and no behaviour. Three of them tag each member with
 * DescriptionAttribute text, which can differ from the member name. The last is a bit-flag set
 * whose members combine by OR.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Controls;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Without explicit values, Single is 0, so an uninitialized RepeatMode field holds Single.
    /// </summary>
    public enum RepeatMode
    {
        [DescriptionAttribute("Single")]
        Single,
        [DescriptionAttribute("Loop")]
        Loop,
    }

    public enum StopMode
    {
        [DescriptionAttribute("Instantly")]
        StopInstantly,
        [DescriptionAttribute("End of Loop")]
        StopAtEndOfLoop,
        [DescriptionAttribute("Fade Out")]
        FadeOut,
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order, so Silence is 0 and Tambourine is 9.
    /// Inserting a member shifts every later value.
    /// </summary>
    public enum RhythmType
    {
        [DescriptionAttribute("Silence")]
        Silence,
        [DescriptionAttribute("Wood Blocks")]
        WoodBlocks,
        [DescriptionAttribute("Sticks")]
        Sticks,
        [DescriptionAttribute("Click")]
        Click,
        [DescriptionAttribute("Alt. Kick & High Hat")]
        AlternativeKickAndHighHat,
        [DescriptionAttribute("Studio Kick & High Hat")]
        StudioKickAndHighHat,
        [DescriptionAttribute("Techno Kick & Snare")]
        TechnoKickAndHighHat,
        [DescriptionAttribute("Cowbell")]
        Cowbell,
        [DescriptionAttribute("Conga")]
        Conga,
        [DescriptionAttribute("Tambourine")]
        Tambourine,
    }

    /// <summary>
    /// None is 0, so a default SyncAction means no action.
    /// </summary>
    public enum SyncAction
    {
        None,
        CreateNew,
        Synchronize,
    }

    /// <summary>
    /// Each nonzero member sets one distinct bit, so values combine: Noun | Plural is 0x00003, and
    /// HasFlag(Noun) on it is true.
    /// </summary>
    [Flags]
    public enum PartsOfSpeech
    {
        None = 0x00000,
        Noun = 0x00001,
        Plural = 0x00002,
        NounPhrase = 0x00004,
        VerbParticiple = 0x00008,
        VerbTransitive = 0x00010,
        VerbIntransitive = 0x00020,
        Adjective = 0x00040,
        Adverb = 0x00080,
        Conjunction = 0x00100,
        Preposition = 0x00200,
        Interjection = 0x00400,
        Pronoun = 0x00800,
        DefiniteArticle = 0x01000,
        IndefiniteArticle = 0x02000,
        Nominative = 0x04000,
        The = 0x08000,
        Of = 0x10000,
    }
}
