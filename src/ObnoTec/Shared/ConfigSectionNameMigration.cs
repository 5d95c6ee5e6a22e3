/*
 * Renames numbered config section headers, such as [10 - Spawning], to their unnumbered names in
 * an existing BepInEx config file. TryMigrate reads the file and rewrites matching header lines
 * with RenameSectionHeaders. Only if something changed does it back up the original under an
 * unused name, write the result and reload the ConfigFile. On an exception it tries to copy the
 * backup back and logs the state the file was left in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared;

internal static class ConfigSectionNameMigration
{
    /// <summary>
    /// This map and the regex alternation below list the same fourteen names; a header the regex
    /// matched but the map lacked would be left as it was.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SectionNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["00 - General"] = "General",
        ["10 - Spawning"] = "Spawning",
        ["20 - Core Stats"] = "Core Stats",
        ["20 - Video"] = "Video",
        ["30 - Detection"] = "Detection",
        ["30 - Encounter Pacing"] = "Encounter Pacing",
        ["30 - Encounter Rules"] = "Encounter Rules",
        ["40 - Movement"] = "Movement",
        ["50 - Combat"] = "Combat",
        ["60 - Abilities"] = "Abilities",
        ["60 - Presentation"] = "Presentation",
        ["60 - Audio"] = "Audio",
        ["70 - Audio and Presentation"] = "Audio and Presentation",
        ["99 - Diagnostics"] = "Diagnostics",
    };

    /// <summary>
    /// Multiline makes ^ and $ match per line. $ matches only before \n, so the optional carriage
    /// group captures a \r and CRLF line endings survive the rewrite.
    /// </summary>
    private static readonly Regex NumberedSectionHeader = new Regex(
        @"^(?<leading>[ \t]*)\[(?<section>00 - General|10 - Spawning|20 - Core Stats|20 - Video|30 - Detection|30 - Encounter Pacing|30 - Encounter Rules|40 - Movement|50 - Combat|60 - Abilities|60 - Presentation|60 - Audio|70 - Audio and Presentation|99 - Diagnostics)\](?<trailing>[ \t]*)(?<carriage>\r?)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);

    internal static bool TryMigrate(ConfigFile config, ManualLogSource? log, string creatureName)
    {
        string configPath = config.ConfigFilePath;
        // A config that does not exist yet has nothing to migrate.
        if (!File.Exists(configPath))
        {
            return false;
        }

        string? backupPath = null;
        try
        {
            string text = File.ReadAllText(configPath);
            string renamed = RenameSectionHeaders(text, out int replacementCount);
            if (replacementCount == 0)
            {
                // Nothing is backed up or written when no header matched.
                return false;
            }

            backupPath = GetBackupPath(configPath);
            // With overwrite false, and GetBackupPath choosing an unused name, earlier backups are
            // never replaced.
            File.Copy(configPath, backupPath, overwrite: false);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(configPath, renamed, new UTF8Encoding(false));
            // Reload makes the ConfigFile's entries come from the renamed file.
            config.Reload();
            log?.LogInfo($"[{creatureName}] Removed numeric prefixes from {replacementCount} config section header(s). The previous config is backed up at '{backupPath}'.");
            return true;
        }
        catch (Exception ex)
        {
            // backupPath stays null until the backup step. A failure before it, or a copy that
            // left no backup file, means the config was never written.
            string restoreMessage = "The original config was not modified.";
            if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
            {
                try
                {
                    File.Copy(backupPath, configPath, overwrite: true);
                    config.Reload();
                    restoreMessage = "The original config was restored from its backup.";
                }
                catch (Exception restoreEx)
                {
                    restoreMessage = $"Automatic restore also failed ({restoreEx.Message}). Restore '{backupPath}' manually before editing the config.";
                }
            }

            log?.LogWarning($"[{creatureName}] Could not remove numeric config section prefixes: {ex.Message} {restoreMessage}");
            return false;
        }
    }

    internal static string RenameSectionHeaders(string text, out int replacementCount)
    {
        int count = 0;
        string updated = NumberedSectionHeader.Replace(text, match =>
        {
            string section = match.Groups["section"].Value;
            if (!SectionNames.TryGetValue(section, out string? newName))
            {
                // Reached only when a header matches the regex but has no map entry; the matched
                // text is kept unchanged.
                return match.Value;
            }

            count++;
            // Leading and trailing spaces or tabs and any \r are kept; for example, "  [50 -
            // Combat] \r" becomes "  [Combat] \r".
            return match.Groups["leading"].Value + "[" + newName + "]" + match.Groups["trailing"].Value + match.Groups["carriage"].Value;
        });
        replacementCount = count;
        return updated;
    }

    private static string GetBackupPath(string configPath)
    {
        // For a config at path p, the first try is p.pre-section-names.bak, then
        // p.pre-section-names.1.bak, .2.bak and so on until one is unused.
        string candidate = configPath + ".pre-section-names.bak";
        int index = 1;
        while (File.Exists(candidate))
        {
            candidate = configPath + $".pre-section-names.{index}.bak";
            index++;
        }

        return candidate;
    }
}
