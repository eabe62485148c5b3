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
            if (this.Details != null)
            {
                args.Add(this.Details);
            }
            else
            {
                args.Add(new JObject());
            }
            // Positional arguments are added whenever keyword arguments are present, so the
            // keyword arguments always come after them.
            if ((this.Arguments != null && this.Arguments.Count > 0) || (this.ArgumentsKw != null && this.ArgumentsKw.Count > 0))
                args.Add(this.Arguments);
            if (this.ArgumentsKw != null && this.ArgumentsKw.Count > 0)
                args.Add(this.ArgumentsKw);

            return new WampMessage<object>
            {
                MessageType = this.MessageType,
                Arguments = args.ToArray()
            };
        }
    }
}
