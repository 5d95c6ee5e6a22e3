// Stand-in for the maker's core plug-in com.zenririx.core, as far as this plug-in reaches it: the HUD's critical
// prompt, which Type05WeldHold finds by reflection.
using System.Collections.Generic;
using BepInEx;

namespace ZENRIRIXCompany
{
    [BepInPlugin("com.zenririx.core", "ZENRIRIX Core", "1.0.0")]
    public sealed class ZENRIRIXCorePlugin : BaseUnityPlugin
    {
    }
}

namespace ZENRIRIXCompany.Experience.UITheme
{
    /// <summary>A single critical prompt on the HUD; the newest owner shows, ending it uncovers the one before.</summary>
    public static class HudCriticalPrompt
    {
        private static readonly List<string> Owners = new List<string>();

        public static string Current => Owners.Count > 0 ? Owners[Owners.Count - 1] : null;

        public static void Begin(string owner)
        {
            Owners.Remove(owner);
            Owners.Add(owner);
        }

        public static void End(string owner)
        {
            Owners.Remove(owner);
        }
    }
}
