/*
 * Turns the human-editable level format into sorted RewardLevel lists and writes levels back out
 * in the same format. Parse groups lines into numbered sections of key/value pairs and keeps only
 * the first section for each number. It then passes each section to Build, which checks Minutes,
 * Items and the optional RequiredKey against a prefab check supplied by the caller. Any bad field
 * drops the whole level and raises a warning. Merge applies Parse to several documents in name
 * order and lets the first document that defines a level number keep it. Serialize emits the text
 * that Parse reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rewards;

/// <summary>
/// Reward level configuration. The file is human-editable:
///
///     [1]
///     Minutes = 30
///     Items = Wood:100, Stone:50
///
///     [2]
///     Minutes = 90
///     Items = SwordBronze:1, Honey:6
///
/// Nothing is hardcoded and no bosses are assumed: any level may name a key that
/// must be unlocked before it counts (RequiredKey).
/// </summary>
sealed class RewardLevel
{
    public int Number { get; set; }
    public int Minutes { get; set; }
    public List<RewardItem> Items { get; set; } = new List<RewardItem>();
    public string RequiredKey { get; set; } = "";
}

static class RewardLevels
{
    /// <summary>
    /// The result is sorted by Number and holds only fully valid levels. Numbers need not be
    /// contiguous, so levels 1, 5 and 20 are a valid table.
    /// </summary>
    internal static List<RewardLevel> Parse(string text, Func<string, bool> prefabExists, Action<string> warn)
    {
        // Raw sections preserve entry order so a warning can name the real line.
        List<(int Number, Dictionary<string, string> Values)> sections =
            new List<(int, Dictionary<string, string>)>();
        Dictionary<string, string> current = null;

        // Removing carriage returns first lets files with Windows line endings split cleanly on
        // '\n'.
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            // Blank lines and lines starting with '#' or ';' are comments.
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // A bad header such as "[0]" or "[abc]" sets current to null, so the key lines
                // under it are ignored instead of landing in the previous section.
                current = null;
                if (int.TryParse(line.Substring(1, line.Length - 2).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) && number > 0)
                {
                    // Keys are case-insensitive, so "minutes = 30" is read as Minutes.
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    sections.Add((number, current));
                }
                else warn($"Invalid level section {line}.");
                continue;
            }

            int eq = line.IndexOf('=');
            // Lines before the first valid header, lines without '=', and lines like "=5" with an
            // empty key are dropped without a warning.
            if (current == null || eq <= 0) continue;
            // Splitting at the first '=' keeps any later '=' in the value. A repeated key in one
            // section overwrites the earlier value.
            current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }

        List<RewardLevel> levels = new List<RewardLevel>();
        HashSet<int> seen = new HashSet<int>();
        foreach ((int number, Dictionary<string, string> values) in sections)
        {
            // The number is marked as seen before Build runs. A later copy is skipped even when
            // the first copy then fails validation.
            if (!seen.Add(number))
            {
                warn($"Level {number} is duplicated; keeping the first one.");
                continue;
            }
            RewardLevel level = Build(number, values, prefabExists, warn);
            if (level != null) levels.Add(level);
        }
        // Callers index levels by position, so list order must follow level number.
        levels.Sort((a, b) => a.Number.CompareTo(b.Number));
        return levels;
    }

    /// <summary>
    /// Merges several level documents into one table. Documents are read in order
    /// of their file path, so the first one to define a level number keeps it.
    /// Level numbers stay globally unique.
    /// </summary>
    internal static List<RewardLevel> Merge(IEnumerable<(string Name, string Text)> files,
        Func<string, bool> prefabExists, Action<string> warn)
    {
        // Sorting a copy leaves the caller's sequence untouched.
        List<(string Name, string Text)> ordered = new List<(string, string)>(files);
        // The comparison ignores case, so "a.cfg" sorts before "B.cfg".
        ordered.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        List<RewardLevel> merged = new List<RewardLevel>();
        Dictionary<int, string> owner = new Dictionary<int, string>();
        foreach ((string name, string text) in ordered)
        {
            // Duplicates inside one document are reported by Parse, and duplicates across
            // documents are reported below. Every warning is prefixed with the document name.
            foreach (RewardLevel level in Parse(text, prefabExists, w => warn(name + ": " + w)))
            {
                if (owner.TryGetValue(level.Number, out string first))
                {
                    warn($"{name}: level {level.Number} already defined in {first}; ignored.");
                    continue;
                }
                owner[level.Number] = name;
                merged.Add(level);
            }
        }
        // A later document may define lower numbers than an earlier one, so the merged list is
        // sorted again.
        merged.Sort((a, b) => a.Number.CompareTo(b.Number));
        return merged;
    }

    /// <summary>Canonical text the server sends to clients.</summary>
    internal static string Serialize(IEnumerable<RewardLevel> levels)
    {
        // For example, level 2 with 90 minutes and SwordBronze:1 becomes "[2]\nMinutes = 90\nItems
        // = SwordBronze:1\n". RequiredKey is written only when it is non-empty.
        StringBuilder sb = new StringBuilder();
        foreach (RewardLevel level in levels)
        {
            sb.Append('[').Append(level.Number.ToString(CultureInfo.InvariantCulture)).Append("]\n");
            sb.Append("Minutes = ").Append(level.Minutes.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("Items = ");
            for (int i = 0; i < level.Items.Count; i++)
                sb.Append(i == 0 ? "" : ", ")
                  .Append(level.Items[i].Prefab).Append(':').Append(level.Items[i].Amount.ToString(CultureInfo.InvariantCulture));
            sb.Append('\n');
            if (level.RequiredKey.Length > 0) sb.Append("RequiredKey = ").Append(level.RequiredKey).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns null on the first invalid field, so a level is either complete or absent.
    /// </summary>
    static RewardLevel Build(int number, Dictionary<string, string> values,
        Func<string, bool> prefabExists, Action<string> warn)
    {
        // Minutes must be present, an invariant-culture integer, and zero or more. Zero is
        // accepted.
        if (!values.TryGetValue("Minutes", out string minutesText)
            || !int.TryParse(minutesText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes)
            || minutes < 0)
        { warn($"Level {number} has an invalid Minutes value."); return null; }

        RewardLevel level = new RewardLevel { Number = number, Minutes = minutes };

        // The value is kept as written. "RequiredKey =" leaves it empty, which means no lock.
        if (values.TryGetValue("RequiredKey", out string requiredKey)) level.RequiredKey = requiredKey;

        if (!values.TryGetValue("Items", out string itemsText) || itemsText.Length == 0)
        { warn($"Level {number} has no Items."); return null; }

        // "Wood:100, Stone:50" splits into "Wood:100" and " Stone:50". A trailing comma yields an
        // empty part, which fails the check below and rejects the level.
        foreach (string part in itemsText.Split(','))
        {
            string[] pair = part.Split(':');
            string prefab = pair[0].Trim();
            // Each part needs exactly one colon, a non-empty name and a positive amount. "Wood:0"
            // and "Wood" both fail.
            if (pair.Length != 2 || prefab.Length == 0
                || !int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount)
                || amount <= 0)
            { warn($"Level {number} has an invalid item entry '{part.Trim()}'."); return null; }

            // One unknown prefab rejects the entire level, not just that item.
            if (!prefabExists(prefab)) { warn($"Level {number} uses unknown item '{prefab}'."); return null; }
            // A prefab listed twice stays as two separate entries.
            level.Items.Add(new RewardItem { Prefab = prefab, Amount = amount });
        }
        return level;
    }
}
