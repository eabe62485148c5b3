/*
 * Thrown when a class whose handlers are already registered is registered again.
 */
using System;

namespace Ita.Wamp.Exceptions
{
    public class HandlerAlreadyRegisteredException : SystemException
    {
        public HandlerAlreadyRegisteredException(string message) : base(message)
        {
        }
    }
}
