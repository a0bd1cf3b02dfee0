/*
 * Declares the export kinds a caller can pick and gathers the player's icon glyphs under readable
 * names, so controls refer to symbols by name rather than by raw code point.
 */
namespace FenviVio
{
    internal enum ExportKind { Mp4, AudioM4a, Sequence }

    // Segoe MDL2 Assets glyph codes shared across the player UI.
    internal static class Glyph
    {
        /// <summary>
        /// Each value is one private-use character, so it shows as an icon only in a font that
        /// defines it.
        /// </summary>
        public const string ChevronDown = "\uE70D", Play = "\uE768", Pause = "\uE769",
            Previous = "\uE892", Next = "\uE893", StepBack = "\uE76B", StepForward = "\uE76C",
            Volume = "\uE767", Mute = "\uE74F", Loop = "\uE8EE", FullScreen = "\uE740", ExitFullScreen = "\uE73F",
            Info = "\uE946", List = "\uE8FD", Open = "\uE8E5", Save = "\uE896", Close = "\uE711",
            Sun = "\uE706", Moon = "\uE708", Audio = "\uE8D6", Add = "\uE710", Delete = "\uE74D";
    }
}
