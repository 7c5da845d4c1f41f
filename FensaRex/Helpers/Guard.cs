using System;

namespace FensaRex.Helpers
{
    /// <summary>
    /// Argument checks that throw before a method does any work.
    /// </summary>
    public static class Guard
    {
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void ArgumentNotNullOrEmpty(string argument, string argumentName)
        {
            if (string.IsNullOrEmpty(argument))
            {
                throw new ArgumentException("Value cannot be null or empty.", argumentName);
            }
        }

        /// <summary>
        /// For a property of an argument; argumentPath names it, e.g. "timeSheetActivity.Tasks".
        /// </summary>
        public static void ArgumentPropertyNotNull(object property, string argumentPath)
        {
            if (property == null)
            {
                throw new ArgumentStateException(argumentPath, "Property cannot be null.");
            }
        }

        /// <summary>
        /// The argument must be strictly bigger than the bound.
        /// </summary>
        public static void ArgumentBigger(int bound, int argument, string argumentName)
        {
            if (argument <= bound)
            {
                throw new ArgumentOutOfRangeException(argumentName, argument, $"Value must be bigger than {bound}.");
            }
        }
    }
}
