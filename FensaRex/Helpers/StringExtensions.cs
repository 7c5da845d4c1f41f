namespace FensaRex.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Static class for extensions to string.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Checks whether text in current instance contains string value of another object or not.
        /// </summary>
        /// <param name="value">Curent string object.</param>
        /// <param name="searchedValue">Any object to be compared.</param>
        /// <returns>True if current instance contains string value of object otherwise false.</returns>
        /// <exception cref="ArgumentNullException">when current string instance is null.</exception>
        public static bool Contains_InvariantCultureIgnoreCase(this string value, string searchedValue)
        {
            // A null receiver is rejected by Guard; a null or empty search string returns false
            // rather than true.
            Guard.ArgumentNotNull(value, "value");

            if (string.IsNullOrEmpty(searchedValue))
            {
                return false;
            }

            // The comparison is ordinal ignoring case, not culture-aware despite the method name.
            return value.IndexOf(searchedValue, StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// Checks whether text in current instance is equal to string value of another object or not.
        /// </summary>
        /// <param name="value">Curent string object.</param>
        /// <param name="comparedValue">Any object to be compared.</param>
        /// <returns>True if current instance is equal to string value of another object otherwise false.</returns>
        public static bool Equals_InvariantCultureIgnoreCase(this string value, string comparedValue)
        {
            Guard.ArgumentNotNull(value, "value");
            // A null comparedValue gives false.
            return value.Equals(comparedValue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a string of comma separated sub string of a List of string.
        /// </summary>
        /// <param name="keys">List of string.</param>
        /// <returns>Returns a string of comma separated sub string of a List of string.</returns>
        public static string GetCommaSeparatedString(this List<string> keys)
        {
            // An empty list yields '' so an SQL IN clause stays valid; a null list throws.
            if (!keys.Any())
            {
                return "''";
            }

            // Single quotes are doubled for SQL literals, e.g. O'Neil becomes 'O''Neil'.
            IEnumerable<string> quotedStrings = keys.Select(s => string.Format("'{0}'", s.Replace("'", "''")));
            return string.Join(",", quotedStrings);
        }
    }
}
