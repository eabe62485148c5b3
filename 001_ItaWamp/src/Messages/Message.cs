using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Base message from which all messages are based.
    /// </summary>
    public abstract class Message
    {
        /// <summary>
        /// A unique request id for a set of requested messages.
        /// </summary>
        public ulong RequestId { get; set; }
        /// <summary>
        /// The type of the WAMP message.
        /// </summary>
        internal WampMessageType MessageType { get; set; }

        /// <summary>
        /// Initializes the WAMP message based on the <paramref name="messageType"/> given.
        /// </summary>
        protected Message(WampMessageType messageType)
        {
            this.MessageType = messageType;
        }

        /// <summary>
        /// Downgrades a token to a dictionary type.
        /// </summary>
        protected Dictionary<string, JToken> ToDictionary(JToken token)
        {
            // An empty token returns an empty dictionary; a non-empty token that is not an object
            // throws on the cast.
            return !token.HasValues
                ? new Dictionary<string, JToken>()
                : ((JObject) token).ToDictionary<KeyValuePair<string, JToken>, string, JToken>(pairs => pairs.Key, pairs => pairs.Value);
        }

        /// <summary>
        /// Downgrades a token to a list type.
        /// </summary>
        protected List<JToken> ToList(JToken token)
        {
            // An empty token returns an empty list; otherwise the token's child tokens are listed.
            return !token.HasValues ? new List<JToken>() : token.ToList();
        }
    }
}
