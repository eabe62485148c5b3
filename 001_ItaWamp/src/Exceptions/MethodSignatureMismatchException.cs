/*
 * Thrown at registration when a handler's parameters do not fit its kind.
 */
using System;

namespace Ita.Wamp.Exceptions
{
    public class MethodSignatureMismatchException : SystemException
    {
        public MethodSignatureMismatchException(string message) : base(message)
        {
        }
    }
}
