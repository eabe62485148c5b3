/*
 * Parses an incoming SUBSCRIBE frame into request id, options and topic, and refuses frames that
 * stop before the topic slot.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Incoming request to subscribe to a topic.
    /// </summary>
    public class MessageSubscribe : Message
    {
        /// <summary>
        /// Positions within the SUBSCRIBE message arguments after the message type.
        /// </summary>
        private enum ArgumentIndex
        {
            RequestId = 0,
            Options = 1,
            Topic = 2
        }

        public Dictionary<string, JToken> Options { get; internal set; }
        public string Topic { get; internal set; }

        public MessageSubscribe(WampMessage<JToken> wampMessage) : base(wampMessage.MessageType)
        {
            // Three arguments are needed; [32, 5, {}] has only two and throws
            // InvalidMessageException.
            if (wampMessage.Arguments == null || wampMessage.Arguments.Length <= (int) ArgumentIndex.Topic)
                throw new InvalidMessageException("Subscribe message is missing required arguments.");
            // The explicit conversion of a JToken to ulong throws on a non-numeric id such as "x".
            this.RequestId = (ulong) wampMessage.Arguments[(int) ArgumentIndex.RequestId];
            this.Options = this.ToDictionary(wampMessage.Arguments[(int) ArgumentIndex.Options]);
            // ToString on a string token gives its text without quotes, so the topic reads
            // feed.news.
            this.Topic = wampMessage.Arguments[(int) ArgumentIndex.Topic].ToString();
        }
    }
}
