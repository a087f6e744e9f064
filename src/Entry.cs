/*
 * Holds one item's record: names, prices, size, weight, trader, and a normalized search string
 * that Localize builds.
 */
using System;
using System.Collections.Generic;

namespace PrivoVex
{
    internal sealed class Entry
    {
        public string Id, Name, ShortName, Description, Wiki, Alias, Trader, ImageUrl;
        public long? Last, Average;
        public DateTimeOffset? LastScan;
        public double? Weight;
        public int Width, Height;
        public bool NoFlea;
        public string SearchText;

        /// <summary>
        /// Resolves the name keys through locale. A missing name falls back to the wiki title and
        /// then to Alias with hyphens turned into spaces. Alias must be non-null.
        /// </summary>
        public void Localize(Dictionary<string, string> locale, string name, string shortName, string description)
        {
            Name = Lookup(locale, name);
            if (Name == "") Name = Sources.TitleFromUrl(Wiki) ?? Alias.Replace('-', ' ');
            ShortName = Lookup(locale, shortName); Description = Lookup(locale, description);
            SearchText = Normalize(Name + " " + ShortName + " " + Alias.Replace('-', ' ') + " " + (Sources.TitleFromUrl(Wiki) ?? ""));
        }
        /// <summary>
        /// Lowercases text and folds ё into е and three dash variants into '-'.
        /// </summary>
        public static string Normalize(string s) { return s.ToLowerInvariant().Replace('ё', 'е').Replace('‑', '-').Replace('–', '-').Replace('—', '-'); }
        static string Lookup(Dictionary<string, string> locale, string key) { string value; return key != null && locale.TryGetValue(key, out value) ? value : ""; }
    }
}
