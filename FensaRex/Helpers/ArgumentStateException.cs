/*
 * An ArgumentException that takes the parameter name before the message, the reverse of the base
 * constructor's order.
 */
using System;

namespace FensaRex.Helpers
{
    public class ArgumentStateException : ArgumentException
    {
        public ArgumentStateException(string argumentPath, string detailedMessage)
            : base(detailedMessage, argumentPath)
        {
        }
    }
}
