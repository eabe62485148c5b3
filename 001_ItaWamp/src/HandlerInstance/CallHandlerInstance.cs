/*
 * Pairs a call endpoint with the method and object that answer it; its kind is always Call.
 */
using System.Reflection;

namespace Ita.Wamp.HandlerInstance
{
    public class CallHandlerInstance : IHandlerInstance
    {
        public string Endpoint { get; set; }
        public object Instance { get; set; }
        public MethodInfo Method { get; set; }
        public HandlerTypes Type { get { return HandlerTypes.Call; } }
    }
}
