using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Outgoing confirmation of a subscription, with the id made for it.
    /// </summary>
    public class MessageSubscribed : MessageOut
    {
        public ulong SubscriptionId { get; set; }

        public MessageSubscribed() : base(WampMessageType.v2Subscribed)
        {
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            return new WampMessage<object>
            {
                MessageType = this.MessageType,
                Arguments = new object[] {this.RequestId, this.SubscriptionId}
            };
        }
    }
}
