using System;

namespace Ita.Wamp.Attributes
{
    /// <summary>
    /// Marks a method as the subscribe handler of an endpoint; a method may carry several.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SubscribeHandlerAttribute : Attribute
    {
        public string Endpoint { get; private set; }

        public SubscribeHandlerAttribute(string endpoint)
        {
            this.Endpoint = endpoint;
        }
    }
}
