/*
 * Reads an incoming WAMP call from its positional argument array into typed properties: request
 * id, options, procedure name, and the optional positional and keyword argument lists. Each field
 * is read from a fixed position, so the array must hold at least three entries, and the last two
 * are read only when present.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageCall : Message
    {
        private enum ArgumentIndex
        {
            RequestId = 0,
            Options = 1,
            Procedure = 2,
            Arguments = 3,
            ArgumentsKw = 4
        }

        public Dictionary<string, JToken> Options { get; internal set; }
        public string Procedure { get; internal set; }
        public List<JToken> Arguments { get; internal set; }
        public Dictionary<string, JToken> ArgumentsKw { get; internal set; }

        public MessageCall(WampMessage<JToken> wampMessage) : base(wampMessage.MessageType)
        {
            // Fewer than three entries leaves no procedure to read, so the message is rejected;
            // for example, a length of 2 meets 2 <= 2 and throws.
            if (wampMessage.Arguments == null || wampMessage.Arguments.Length <= (int) ArgumentIndex.Procedure)
                throw new InvalidMessageException("Call message is missing required arguments.");
            this.RequestId = (ulong) wampMessage.Arguments[(int) ArgumentIndex.RequestId];
            this.Options = this.ToDictionary(wampMessage.Arguments[(int) ArgumentIndex.Options]);
            this.Procedure = wampMessage.Arguments[(int) ArgumentIndex.Procedure].ToString();
            // Arguments and ArgumentsKw stay null when the message ends before their position.
            if(wampMessage.Arguments.Length > (int) ArgumentIndex.Arguments)
                this.Arguments = this.ToList(wampMessage.Arguments[(int) ArgumentIndex.Arguments]);
            if (wampMessage.Arguments.Length > (int) ArgumentIndex.ArgumentsKw)
                this.ArgumentsKw = this.ToDictionary(wampMessage.Arguments[(int) ArgumentIndex.ArgumentsKw]);
        }
    }
}
