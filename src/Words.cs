using System.Collections.Generic;
using System.Linq;

namespace GardeRio
{
    /// <summary>
    /// Names that are not ours to translate - a boss group's title is "~Name of the Hero" so that the server never
    /// needs the client's language.
    /// </summary>
    internal static class Words
    {
        /// <summary>"~Name of the Hero" as the player sees it.</summary>
        internal static string Title(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // A leading '~' marks a name that is wrapped in the localized group-of phrase.
            // Anything else is returned unchanged.
            return raw[0] != '~' ? raw : Strings.T("finder_group_of", raw.Substring(1));
        }

        internal static string Game(string token)
        {
            // Only '$' tokens are localized. Null becomes empty.
            if (string.IsNullOrEmpty(token) || token[0] != '$') return token ?? "";
            // If localizing fails, the raw token is shown instead.
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        /// <summary>Each tab-separated part of the argument, as the player sees it.</summary>
        internal static object[] Args(string arg)
        {
            // Each part goes through Title first, then Game.
            return (arg ?? "").Split('\t').Select(part => (object)Game(Title(part))).ToArray();
        }

        /// <summary>Every name in a set of bosses, translated.</summary>
        internal static string Bosses(IEnumerable<string> tokens)
        {
            return string.Join(", ", tokens.Select(Game));
        }
    }
}
