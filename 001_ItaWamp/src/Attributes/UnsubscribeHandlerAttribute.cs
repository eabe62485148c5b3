using System;

namespace Ita.Wamp.Attributes
{
    /// <summary>
    /// Marks a method as the unsubscribe handler of an endpoint; a method may carry several.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class UnsubscribeHandlerAttribute : Attribute
    {
        public string Endpoint { get; private set; }

        public UnsubscribeHandlerAttribute(string endpoint)
        {
            this.Endpoint = endpoint;
        }
    }
}
