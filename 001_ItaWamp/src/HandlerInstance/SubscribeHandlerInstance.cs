using System.Reflection;

namespace Ita.Wamp.HandlerInstance
{
    public class SubscribeHandlerInstance : IHandlerInstance
    {
        public string Endpoint { get; set; }
        public object Instance { get; set; }
        public MethodInfo Method { get; set; }
        public HandlerTypes Type { get { return HandlerTypes.Subscribe; } }
        /// <summary>
        /// Made once for the registered handler and handed to each subscriber's SubscriptionInfo.
        /// </summary>
        public ulong PublicationId { get; private set; }

        public SubscribeHandlerInstance()
        {
            this.PublicationId = Helpers.GenerateRandomWampId();
        }
    }
}
