/*
 * Lists the genres a patch can carry, each with a Description attribute holding its display text,
 * which differs from the member name for HipHop, NewAge and RnB.
 */
using System.ComponentModel;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Defines the possible "genres" for a patch, which is a property maintained by the JamPak.
    /// </summary>
    public enum Genre
    {
        /// <summary>
        /// Zero is the default for an unset value; later members take consecutive numbers, so
        /// inserting or reordering entries changes their values.
        /// </summary>
        [Description("Unspecified")]
        Unspecified = 0,
        [Description("Alternative")]
        Alternative,
        [Description("Blues")]
        Blues,
        [Description("Country")]
        Country,
        [Description("Folk")]
        Folk,
        [Description("Funk")]
        Funk,
        [Description("Fusion")]
        Fusion,
        [Description("Hip Hop")]
        HipHop,
        [Description("Jazz")]
        Jazz,
        [Description("Latin")]
        Latin,
        [Description("Metal")]
        Metal,
        [Description("New Age")]
        NewAge,
        [Description("Rock")]
        Rock,
        [Description("Pop")]
        Pop,
        [Description("R&B")]
        RnB,
        [Description("Techno")]
        Techno,
    }
}
