using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Incoming request to end a subscription.
    /// </summary>
    public class MessageUnsubscribe : Message
    {
        /// <summary>
        /// Positions within the UNSUBSCRIBE message arguments after the message type.
        /// </summary>
        private enum ArgumentIndex
        {
            RequestId = 0,
            SubscriptionId = 1
        }

        public ulong SubscriptionId { get; internal set; }

        public MessageUnsubscribe(WampMessage<JToken> wampMessage) : base(wampMessage.MessageType)
        {
            if (wampMessage.Arguments == null || wampMessage.Arguments.Length <= (int) ArgumentIndex.SubscriptionId)
                throw new InvalidMessageException("Unsubscribe message is missing required arguments.");
            this.RequestId = (ulong) wampMessage.Arguments[(int) ArgumentIndex.RequestId];
            this.SubscriptionId = (ulong) wampMessage.Arguments[(int) ArgumentIndex.SubscriptionId];
        }
    }
}
