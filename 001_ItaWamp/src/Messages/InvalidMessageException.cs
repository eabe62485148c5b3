using System;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// An exception thrown when building or reading a message that is not valid according to the WAMP specification.
    /// </summary>
    public class InvalidMessageException : SystemException
    {
        /// <summary>
        /// Thrown while parsing or building a message; RouteIncoming turns it into an
        /// invalid_payload error.
        /// </summary>
        public InvalidMessageException(string message) : base(message)
        {
        }
    }
}
