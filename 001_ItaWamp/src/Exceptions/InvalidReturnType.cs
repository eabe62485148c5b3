/*
 * Raised while a call is dispatched, if its handler returned null instead of a message.
 */
using System;

namespace Ita.Wamp.Exceptions
{
    public class InvalidReturnType : SystemException
    {
        public InvalidReturnType(string message) : base(message)
        {
        }
    }
}
