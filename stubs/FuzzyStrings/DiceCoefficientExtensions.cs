// Stand-in for the FuzzyStrings library, which no package registry serves: the Dice coefficient of
// two strings, the way the floor and ceiling code calls it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FuzzyStrings
{
    public static class DiceCoefficientExtensions
    {
        /// <summary>
        /// How alike two texts are, from 0 (no common letter pair) to 1 (the same pairs): twice the
        /// number of shared character bigrams over the number of bigrams in both, ignoring case.
        /// A null or one-letter text has no bigrams and gives 0.
        /// </summary>
        public static double DiceCoefficient(this string input, string comparedTo)
        {
            var first = Bigrams(input);
            var second = Bigrams(comparedTo);
            if (first.Count == 0 || second.Count == 0)
                return 0;

            var remaining = second.GroupBy(b => b).ToDictionary(g => g.Key, g => g.Count());
            var shared = 0;
            foreach (var bigram in first)
            {
                if (remaining.TryGetValue(bigram, out var count) && count > 0)
                {
                    remaining[bigram] = count - 1;
                    shared++;
                }
            }

            return 2.0 * shared / (first.Count + second.Count);
        }

        private static List<string> Bigrams(string text)
        {
            var lower = (text ?? string.Empty).ToLowerInvariant();
            return Enumerable.Range(0, Math.Max(0, lower.Length - 1)).Select(i => lower.Substring(i, 2)).ToList();
        }
    }
}
