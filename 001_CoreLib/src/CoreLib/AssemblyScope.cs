/*
 * Scores how similar two strings are on a 0-to-1 scale: both are stripped of text matching a
 * stored pattern, lowercased, compared by Levenshtein edit distance, and the distance is scaled by
 * the longer length.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks.Dataflow;

namespace CoreLib
{
    public static class AssemblyScope
    {
        private static string Normalize(string value)
        {
            int patternId = 37940;
            // The pattern is fetched from StreamEventArgs.HideDevice by id, and every match is
            // removed before comparing.
            return Regex.Replace(value, StreamEventArgs.HideDevice(patternId), "");
        }
        public static float JoinBookmark(string first, string second)
        {
            string s = Normalize(first).ToLowerInvariant();
            string t = Normalize(second).ToLowerInvariant();
            int distance = LevenshteinDistance(s, t);
            int maxLength = Math.Max(s.Length, t.Length);
            // Two strings that are both empty after normalizing count as identical, which also
            // avoids dividing by zero.
            if (maxLength == 0)
            {
                return 1f;
            }
            // E.g. "kitten" vs "sitting": distance 3, longer length 7, score (7 - 3) / 7 ≈ 0.571.
            return (float)(maxLength - distance) / (float)maxLength;
        }
        private static int LevenshteinDistance(string source, string target)
        {
            if (string.IsNullOrEmpty(source))
            {
                if (string.IsNullOrEmpty(target))
                {
                    return 0;
                }
                return target.Length;

            }

            if (string.IsNullOrEmpty(target))
            {
                return source.Length;
            }

            int length = source.Length;
            int length2 = target.Length;
            // Cell [row, col] holds the edit distance between the first row characters of source
            // and the first col characters of target; row 0 and column 0 are the cost of building
            // from an empty string.
            int[,] array = new int[length + 1, length2 + 1];
            int i = 0;

            while (i <= length)
            {
                array[i, 0] = i++;
            }

            int j = 1;

            while (j <= length2)
            {
                array[0, j] = j++;
            }

            for (int row = 1; row <= length; row++)
            {
                for (int col = 1; col <= length2; col++)
                {
                    int cost = ((target[col - 1] != source[row - 1]) ? 1 : 0);
                    int deletion = array[row - 1, col] + 1;
                    int insertion = array[row, col - 1] + 1;
                    int substitution = array[row - 1, col - 1] + cost;
                    array[row, col] = Math.Min(Math.Min(deletion, insertion), substitution);
                }
            }

            return array[length, length2];
        }
    }
}
