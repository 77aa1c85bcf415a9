/*
 * Groups free-text activity labels into near-duplicate buckets and counts each bucket. Each label
 * is first whitespace-collapsed, then reduced to a key: lowercased, accents stripped, split on
 * punctuation and crudely singularized. A label joins the first group whose key matches exactly,
 * else the first group whose key is close by edit distance, else it starts a new group. A group
 * keeps the key it was created with, so later labels are compared against that key only, and
 * output follows group creation order with each group's most frequent original spelling as its
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ProductivityTimesheetApp.Services;

public sealed record ActivityAnalyticsGroup(string Label, int Count);

public static class ActivityAnalyticsNormalizer
{
    /// <summary>
    /// Minimum ratio of unchanged characters; IsSimilar also caps the raw edit count at about one
    /// edit per ten characters.
    /// </summary>
    private const double SimilarityThreshold = 0.90d;

    public static IReadOnlyList<ActivityAnalyticsGroup> GroupActivities(IEnumerable<string> activities)
    {
        var groups = new List<ActivityGroupBuilder>();

        foreach (var activity in activities)
        {
            var cleanLabel = CleanLabel(activity);
            if (string.IsNullOrWhiteSpace(cleanLabel))
            {
                continue;
            }

            var key = BuildKey(cleanLabel);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // Exact matches are searched across all groups before fuzzy ones, so a fuzzy match to
            // an earlier group cannot take a label whose exact key already has a group later in
            // the list.
            var match = groups.FirstOrDefault(existing => string.Equals(existing.Key, key, StringComparison.Ordinal))
                ?? groups.FirstOrDefault(existing => IsSimilar(existing.Key, key));

            if (match is null)
            {
                match = new ActivityGroupBuilder(key);
                groups.Add(match);
            }

            match.Add(cleanLabel);
        }

        return groups
            .Select(group => new ActivityAnalyticsGroup(group.GetDisplayLabel(), group.Count))
            .ToList();
    }

    private static bool IsSimilar(string left, string right)
    {
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        // Keys must have the same token count and the same first character before edit distance is
        // computed, which keeps short words from merging with unrelated ones.
        var leftTokens = left.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rightTokens = right.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (leftTokens.Length != rightTokens.Length || leftTokens.Length == 0)
        {
            return false;
        }

        var sameFirstLetter = string.Equals(
            leftTokens[0][..1],
            rightTokens[0][..1],
            StringComparison.Ordinal);

        if (!sameFirstLetter)
        {
            return false;
        }

        var distance = LevenshteinDistance(left, right);
        var maxLength = Math.Max(left.Length, right.Length);
        if (maxLength == 0)
        {
            return true;
        }

        // Example: "standup meeting" vs "standup meetng" gives distance 1 and maxLength 15, so
        // similarity is 0.933 and the cap is max(1, 1) = 1, which makes them similar; "email
        // client" vs "emial client" gives distance 2 and similarity 0.83, so they are rejected.
        var similarity = 1 - (double)distance / maxLength;
        return similarity >= SimilarityThreshold && (distance <= Math.Max(1, maxLength / 10));
    }

    private static string BuildKey(string value)
    {
        // FormD splits accented letters into a base letter plus a combining mark, and the marks
        // are then skipped; any other non-letter, non-digit character ends a token, so
        // "Café-Meetings!" becomes "cafe meeting".
        var normalized = value.Trim().ToLowerInvariant();
        var tokens = new List<string>();
        var token = new StringBuilder();

        foreach (var character in normalized.Normalize(NormalizationForm.FormD))
        {
            var category = char.GetUnicodeCategory(character);
            if (category == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                token.Append(character);
                continue;
            }

            FlushToken(tokens, token);
        }

        FlushToken(tokens, token);

        return string.Join(
            " ",
            tokens
                .Select(SingularizeToken)
                .Where(part => part.Length > 0));
    }

    private static void FlushToken(List<string> tokens, StringBuilder token)
    {
        if (token.Length == 0)
        {
            return;
        }

        tokens.Add(token.ToString());
        token.Clear();
    }

    /// <summary>
    /// Suffix rules are checked in order with length guards: "activities" becomes "activity",
    /// "batches" becomes "batch", "boxes" becomes "box" and "reports" becomes "report", while
    /// "class" and three-letter words such as "bus" stay unchanged.
    /// </summary>
    private static string SingularizeToken(string token)
    {
        if (token.Length > 4 && token.EndsWith("ies", StringComparison.Ordinal))
        {
            return token[..^3] + "y";
        }

        if (token.Length > 4 &&
            (token.EndsWith("ches", StringComparison.Ordinal) ||
             token.EndsWith("shes", StringComparison.Ordinal) ||
             token.EndsWith("xes", StringComparison.Ordinal) ||
             token.EndsWith("ses", StringComparison.Ordinal)))
        {
            return token[..^2];
        }

        if (token.Length > 3 &&
            token.EndsWith('s') &&
            !token.EndsWith("ss", StringComparison.Ordinal))
        {
            return token[..^1];
        }

        return token;
    }

    /// <summary>
    /// A null input becomes empty, and splitting on a null separator splits on any whitespace, so
    /// runs of spaces, tabs or newlines collapse to one space; this cleaned form is what gets
    /// counted and displayed.
    /// </summary>
    private static string CleanLabel(string value)
    {
        return string.Join(
            " ",
            (value ?? string.Empty)
                .Trim()
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Uses two rows instead of a full matrix: previous holds the costs for the first i-1
    /// characters of left, and the arrays swap after each row, so the final row ends up in
    /// previous.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        if (left.Length == 0)
        {
            return right.Length;
        }

        if (right.Length == 0)
        {
            return left.Length;
        }

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];

        for (var j = 0; j <= right.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[right.Length];
    }

    private sealed class ActivityGroupBuilder
    {
        /// <summary>
        /// Case-insensitive, so "Email" and "email" count as one spelling; reassigning an existing
        /// key changes only the count and keeps the casing that was stored first.
        /// </summary>
        private readonly Dictionary<string, int> _labels = new(StringComparer.OrdinalIgnoreCase);

        public ActivityGroupBuilder(string key)
        {
            Key = key;
        }

        public string Key { get; }
        public int Count { get; private set; }

        /// <summary>
        /// Count is incremented on every call, so it always equals the sum of the dictionary's
        /// counts.
        /// </summary>
        public void Add(string label)
        {
            Count++;
            _labels[label] = _labels.GetValueOrDefault(label) + 1;
        }

        /// <summary>
        /// Picks the most used spelling, then the one with more letters, digits and spaces, then
        /// the shorter one, then the case-insensitive alphabetical order; First() has an entry
        /// because a group is created only right before its first Add.
        /// </summary>
        public string GetDisplayLabel()
        {
            return _labels
                .OrderByDescending(label => label.Value)
                .ThenByDescending(label => CleanlinessScore(label.Key))
                .ThenBy(label => label.Key.Length)
                .ThenBy(label => label.Key, StringComparer.OrdinalIgnoreCase)
                .First()
                .Key;
        }

        /// <summary>
        /// Returns an absolute count rather than a ratio, so among equally frequent labels a longer
        /// clean label outranks a shorter one.
        /// </summary>
        private static int CleanlinessScore(string label)
        {
            return label.Count(character => char.IsLetterOrDigit(character) || char.IsWhiteSpace(character));
        }
    }
}
