/*
 * Static text helpers that collapse whitespace, keep only letters or only digits, remove anything
 * between angle brackets, and pad a string to a minimum length with a repeated pad string.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConnectIntegrationHub.WebService.Common
{
    public class Strings
    {
        #region Functions
        public static string cleanText(string s)
        {
            return Regex.Replace(s.Trim(), @"\s+", " ");
        } // cleanText

        public static string getLetters(string s)
        {
            return new String(s.Where(Char.IsLetter).ToArray());
        } // getLetters

        public static string getNumbers(string s)
        {
            return new String(s.Where(Char.IsDigit).ToArray());
        } // getNumbers

        public static string stripHTML(string s)
        {
            return Regex.Replace(s, "<[^>]*>", String.Empty);
        } // stripHTML

        public static string getPaddedLeftString(string s, string paddingString, int length)
        {
            // Repeats the pad length times and keeps only the first length minus s.Length
            // characters, so s is never cut. For example, "7" with "0" to 3 keeps "00" and gives
            // "007". An empty pad with length greater than s.Length makes Substring throw.
            return String.Concat(Enumerable.Repeat(paddingString, length)).Substring(0, Math.Max(length - s.Length, 0)) + s;
        } // getPaddedLeftString

        public static string getPaddedRightString(string s, string paddingString, int length)
        {
            // For example, "ab" with "xy" to 5 repeats "xy" into "xyxyxyxyxy" and keeps its first
            // 3 characters, which gives "abxyx".
            return s + String.Concat(Enumerable.Repeat(paddingString, length)).Substring(0, Math.Max(length - s.Length, 0));
        } // getPaddedRightString

        #endregion
    } // class
} // Namespace
