/*
 * Builds an outgoing WAMP event for one subscription: the subscription and publication ids come
 * first, followed by the shared payload layout from AddPayload, and the message type is fixed to
 * v2Event.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Outgoing message to clients subscribed to a topic.
    /// </summary>
    public class MessageEvent : MessageOut
    {
        public ulong SubscriptionId { get; set; }
        public ulong PublicationId { get; set; }
        public Dictionary<string, JToken> Details { get; set; }
        public List<object> Arguments { get; set; }
        public Dictionary<string, JToken> ArgumentsKw { get; set; }

        public MessageEvent() : base(WampMessageType.v2Event)
        {
        }

        /// <summary>
        /// RequestId is not written; for example, ids 7 and 9 with no details or arguments give [7,
        /// 9, {}].
        /// </summary>
        internal override WampMessage<object> CreateWampMessage()
        {
            var args = new List<object>() {this.SubscriptionId, this.PublicationId};
            AddPayload(args, this.Details, this.Arguments, this.ArgumentsKw);

            return new WampMessage<object>
            {
                MessageType = this.MessageType,
                Arguments = args.ToArray()
            };
        }
    }
}
