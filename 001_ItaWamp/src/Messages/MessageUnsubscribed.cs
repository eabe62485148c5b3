/*
 * Builds the UNSUBSCRIBED reply, whose only argument is the request id of the UNSUBSCRIBE it
 * confirms; for example, [35, 2].
 */
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Outgoing confirmation that a subscription has ended.
    /// </summary>
    public class MessageUnsubscribed : MessageOut
    {
        public MessageUnsubscribed() : base(WampMessageType.v2Unsubscribed)
        {
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            return new WampMessage<object>
            {
                MessageType = this.MessageType,
                Arguments = new object[] {this.RequestId}
            };
        }
    }
}
