/*
 * Models GOODBYE in both directions. One constructor reads the details and the reason from an
 * incoming frame; the other makes an empty message for the host to fill. CreateWampMessage writes
 * the message back out as details followed by reason.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Ends a session; read when a client sends it and sent back in answer.
    /// </summary>
    public class MessageGoodbye : MessageOut
    {
        /// <summary>
        /// Positions within the GOODBYE message arguments after the message type.
        /// </summary>
        private enum ArgumentIndex
        {
            Details = 0,
            Reason = 1
        }

        public Dictionary<string, JToken> Details { get; set; }
        public string Reason { get; set; }

        public MessageGoodbye() : base(WampMessageType.v2Goodbye)
        {
        }

        public MessageGoodbye(WampMessage<JToken> wampMessage) : base(WampMessageType.v2Goodbye)
        {
            // Both the details slot and the reason slot must exist, so a frame such as [6, {}],
            // with only one argument after the type, is refused.
            if (wampMessage.Arguments == null || wampMessage.Arguments.Length <= (int) ArgumentIndex.Reason)
                throw new InvalidMessageException("Goodbye message is missing required arguments.");
            this.Details = this.ToDictionary(wampMessage.Arguments[(int) ArgumentIndex.Details]);
            this.Reason = wampMessage.Arguments[(int) ArgumentIndex.Reason].ToString();
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            // An outgoing goodbye must have a reason, while null details are written as an empty
            // dictionary.
            if (string.IsNullOrEmpty(this.Reason))
                throw new InvalidMessageException("Reason must contain a value.");

            return new WampMessage<object>
            {
                MessageType = this.MessageType,
                Arguments = new object[] {this.Details ?? new Dictionary<string, JToken>(), this.Reason}
            };
        }
    }
}
