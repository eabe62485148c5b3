/*
 * Holds an unsubscribe endpoint with its method and target object; unlike the subscribe form, it
 * carries no publication id.
 */
using System.Reflection;

namespace Ita.Wamp.HandlerInstance
{
    public class UnsubscribeHandlerInstance : IHandlerInstance
    {
        public string Endpoint { get; set; }
        public object Instance { get; set; }
        public MethodInfo Method { get; set; }
        public HandlerTypes Type { get { return HandlerTypes.Unsubscribe; } }
    }
}
