/*
 * Turns a comma- or semicolon-separated override string into integer weights per moon for one
 * creature, and answers weight lookups with them. The string comes from a supplied getter. Each
 * Resolve call re-reads it and reparses only when the text has changed, filling one table of
 * namespace:moon keys and one of normalized short names. A lookup tries the exact namespaced key
 * first, then three names as aliases, and otherwise returns the authored weight. Malformed tokens
 * are skipped with a warning, and parsed weights are clamped to 0..100.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ObnoTec.Shared
{
    internal sealed class MoonWeightOverrides
    {
        /// <summary>
        /// These are the inclusive bounds that every parsed override is clamped into; the authored
        /// fallback weight in Resolve is returned without clamping.
        /// </summary>
        internal const int MinimumWeight = 0;
        internal const int MaximumWeight = 100;
        private readonly Func<string> _getValue;
        private readonly Action<string> _logWarning;
        private readonly string _creatureName;
        /// <summary>
        /// _parsedValue holds the raw text behind the current tables, and _hasParsed ensures the
        /// first call parses even when the getter returns an empty string.
        /// </summary>
        private string _parsedValue;
        private bool _hasParsed;
        /// <summary>
        /// Namespaced keys are stored as written and matched case-insensitively, so "Vendor:Moon"
        /// and "vendor:moon" hit the same entry.
        /// </summary>
        private readonly Dictionary<string, int> _canonicalWeights =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Alias keys are already lowercased letters and digits from NormalizeAlias, so an ordinal
        /// comparer is enough.
        /// </summary>
        private readonly Dictionary<string, int> _aliasWeights = new Dictionary<string, int>(StringComparer.Ordinal);

        internal MoonWeightOverrides(
            Func<string> getValue, Action<string> logWarning, string creatureName)
        {
            _getValue = getValue ?? throw new ArgumentNullException(nameof(getValue));
            // A null warning sink is allowed, and every warning then does nothing.
            _logWarning = logWarning;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
        }

        internal int Resolve(
            string canonicalKey,
            string shortKey,
            string configName,
            string displayName,
            int authoredWeight)
        {
            Refresh();
            // The canonical key is only trimmed, never normalized like the aliases, so punctuation
            // must match exactly.
            if (!string.IsNullOrWhiteSpace(canonicalKey) &&
                _canonicalWeights.TryGetValue(canonicalKey.Trim(), out int canonical))
            {
                return canonical;
            }

            // The first name whose normalized form is in the alias table wins, tried in the order
            // short key, config name, display name; null or blank names are skipped.
            if (TryResolveAlias(shortKey, out int weight) ||
                TryResolveAlias(configName, out weight) ||
                TryResolveAlias(displayName, out weight))
            {
                return weight;
            }

            return authoredWeight;
        }

        private bool TryResolveAlias(string candidate, out int weight)
        {
            string normalized = NormalizeAlias(candidate);
            if (normalized.Length > 0)
            {
                return _aliasWeights.TryGetValue(normalized, out weight);
            }

            weight = 0;
            return false;
        }

        private void Refresh()
        {
            // The getter runs on every Resolve, so an edited value applies from the next lookup; a
            // null result counts as an empty string.
            string value = _getValue() ?? string.Empty;
            if (_hasParsed && string.Equals(value, _parsedValue, StringComparison.Ordinal))
            {
                return;
            }

            _hasParsed = true;
            _parsedValue = value;
            // Both tables are emptied before parsing, so entries removed from the text stop
            // applying, and a blank value leaves no overrides at all.
            _canonicalWeights.Clear();
            _aliasWeights.Clear();
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // For example "Alpha:30; vendor:beta=70,," yields two tokens, and the empty pieces
            // from trailing separators are dropped. A later token for the same key overwrites an
            // earlier one.
            foreach (string entry in value.Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                ParseToken(entry.Trim());
            }
        }

        private void ParseToken(string token)
        {
            // The marker is whichever of the last '=' or last ':' comes later. "vendor:Moon=40"
            // splits at '=' into "vendor:Moon" and "40", while "Moon:40" splits at ':'. The token
            // is rejected when the marker sits at index 0, sits at the end, or is absent (both
            // -1).
            int separator = token.LastIndexOf('=');
            int colon = token.LastIndexOf(':');
            int markerIndex = Math.Max(separator, colon);
            if (markerIndex <= 0 || markerIndex >= token.Length - 1)
            {
                Warn(token, "expected Moon:Weight or namespace:moon=Weight");
                return;
            }

            string moon = token.Substring(0, markerIndex).Trim();
            string weightText = token.Substring(markerIndex + 1).Trim();
            // A name that still holds ':' after a colon split means the weight was written with a
            // colon, as in "vendor:Moon:40", and the token is rejected.
            if (moon.IndexOf(':') >= 0 && markerIndex != separator)
            {
                Warn(token, "namespaced moons must use namespace:moon=Weight");
                return;
            }

            ParseWeight(moon, weightText, token);
        }

        private void ParseWeight(string identifier, string weightText, string token)
        {
            // Invariant integer parsing accepts a leading sign and surrounding spaces; decimals
            // and values beyond int range fail here.
            if (!int.TryParse(weightText, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int parsed))
            {
                Warn(token, "weight must be a whole number");
                return;
            }

            // For example, 150 becomes 100 and -5 becomes 0, and the clamped value is still
            // stored. This warning comes before the key checks below, so one token can log two
            // warnings.
            int weight = Math.Max(MinimumWeight, Math.Min(MaximumWeight, parsed));
            if (weight != parsed)
            {
                _logWarning?.Invoke(string.Format(
                    "[{0}] MoonWeightOverrides clamped '{1}' to {2}.",
                    _creatureName, token, weight));
            }

            // Any colon left in the name marks a namespaced key, which needs exactly one colon
            // with text on both sides. Names such as ":moon" or "a:b:c" are rejected, not treated
            // as aliases.
            if (identifier.IndexOf(':') >= 0)
            {
                if (!IsCanonicalKey(identifier))
                {
                    Warn(token, "namespaced moons must use namespace:moon=Weight");
                    return;
                }

                _canonicalWeights[identifier] = weight;
                return;
            }

            // Plain names are normalized the same way as the lookup candidates, so "Moon Base-7"
            // matches "moonbase7". A name made only of punctuation normalizes to empty and is
            // rejected.
            string alias = NormalizeAlias(identifier);
            if (alias.Length == 0)
            {
                Warn(token, "moon name is empty");
                return;
            }

            _aliasWeights[alias] = weight;
        }

        private static bool IsCanonicalKey(string identifier)
        {
            int colon = identifier.IndexOf(':');
            return colon > 0 && colon < identifier.Length - 1 && identifier.IndexOf(':', colon + 1) < 0;
        }

        private static string NormalizeAlias(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Keeps only letters and digits, lowercased with invariant culture, so spaces, hyphens
            // and other symbols vanish.
            var builder = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }

            return builder.ToString();
        }

        private void Warn(string token, string reason)
        {
            _logWarning?.Invoke("[" + _creatureName + "] Ignoring MoonWeightOverrides token '" +
                token + "': " + reason + ".");
        }
    }
}
