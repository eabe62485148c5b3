using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Outgoing answer to a CALL, returned by call handlers.
    /// </summary>
    public class MessageResult : MessageOut
    {
        public Dictionary<string, JToken> Details { get; set; }
        public List<object> Arguments { get; set; }
        public Dictionary<string, JToken> ArgumentsKw { get; set; }

        public MessageResult() : base(WampMessageType.v2Result)
        {
        }

        /// <summary>
        /// Arguments are request id and details, then optional positional and keyword arguments.
        /// </summary>
        internal override WampMessage<object> CreateWampMessage()
        {
            var args = new List<object>() {this.RequestId};
            AddPayload(args, this.Details, this.Arguments, this.ArgumentsKw);

            return new WampMessage<object>
            {
                MessageType = this.MessageType,
                Arguments = args.ToArray()
            };
        }
    }
}
