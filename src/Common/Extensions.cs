/*
 * String helpers: a null-tolerant emptiness test and a blank-to-null normalizer, with the
 * remaining methods forwarding to the Strings class.
 */
using System;

namespace ConnectIntegrationHub.WebService.Common
{
    public static class Extensions
    {
        #region Functions
        /// <summary>
        /// Wraps String.IsNullOrEmpty, so it can be called on a null reference without throwing.
        /// </summary>
        public static bool IsNullOrEmpty(this String s)
        {
            return String.IsNullOrEmpty(s);
        } // IsNullOrEmpty

        /// <summary>
        /// Null, empty or whitespace-only input gives null, and anything else comes back trimmed;
        /// for example, '  ab ' gives 'ab'.
        /// </summary>
        public static string Value(this string s)
        {
            String retVal = null;

            if (!s.IsNullOrEmpty())
            {
                String trimString = s.Trim();

                if (trimString.Length > 0)
                {
                    retVal = trimString;
                }
            } // if

            return retVal;
        } // Value

        public static string cleanText(this string s)
        {
            return Strings.cleanText(s);
        } // cleanText

        public static string getLetters(this string s)
        {
            return Strings.getLetters(s);
        } // getLetters

        public static string getNumbers(this string s)
        {
            return Strings.getNumbers(s);
        } // getNumbers

        public static string stripHTML(this string s)
        {
            return Strings.stripHTML(s);
        } // stripHTML

        /// <summary>
        /// What happens when s is already at or past length is decided by
        /// Strings.getPaddedLeftString.
        /// </summary>
        public static string padToTheLeft(this string s, string paddingString, int length)
        {
            return Strings.getPaddedLeftString(s, paddingString, length);
        } // padToTheLeft

        public static string padToTheRight(this string s, string paddingString, int length)
        {
            return Strings.getPaddedRightString(s, paddingString, length);
        } // padToTheRight

        #endregion
    } // class
} // Namespace
