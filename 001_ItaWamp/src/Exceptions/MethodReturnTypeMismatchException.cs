/*
 * Thrown at registration when a call handler's declared return type is not accepted.
 */
using System;

namespace Ita.Wamp.Exceptions
{
    public class MethodReturnTypeMismatchException : SystemException
    {
        public MethodReturnTypeMismatchException(string message) : base(message)
        {
        }
    }
}
