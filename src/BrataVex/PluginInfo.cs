/*
 * Compile-time constants for the plugin's identity and host object name, plus the Type-05 bestiary
 * text.
 */
namespace BrataVex
{
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "zenririx.lethalcompany.type05";
        public const string PLUGIN_NAME = "ZENRIRIX Type-05";
        public const string PLUGIN_VERSION = "1.0.0";
        public const string HOST_NAME = "BrataVex_Host";
        public const string HOST_STAYS_ACTIVE = "Harmony patches and the Type-05 enemy stay active";
    }

    internal static class Type05Bestiary
    {
        /// <summary>
        /// Concatenating string literals is a constant expression, so the compiler folds the pieces
        /// into one string and Text can stay const.
        /// </summary>
        internal const string Text =
            "Type-05\n\nDanger level: high\n\n" +
            "Tall machines that stand perfectly still in the facility, like statues. " +
            "Sooner or later one of them wakes. It walks slowly, but it never stops, " +
            "and light and noise draw it in. It welds doors shut behind the workers it follows. " +
            "Its chest plate can be shot off, but that only buys time.\n\n";
    }
}
