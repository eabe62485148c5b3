using System;

namespace Ita.Wamp.Attributes
{
    /// <summary>
    /// Marks a method as the call handler of an endpoint; a method may carry several.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CallHandlerAttribute : Attribute
    {
        public string Endpoint { get; private set; }

        public CallHandlerAttribute(string endpoint)
        {
            this.Endpoint = endpoint;
        }
    }
}
