/*
 * Serves as the base for messages the server sends: each subclass fixes its type code and
 * implements CreateWampMessage, which Session.SendMessage calls to get the argument array before
 * encoding it.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Outgoing message base class.
    /// </summary>
    public abstract class MessageOut : Message
    {
        protected MessageOut(WampMessageType messageType)
            : base(messageType)
        {
        }

        internal abstract WampMessage<object> CreateWampMessage();

        /// <summary>
        /// Adds details (an empty object when null), then optional positional and keyword
        /// arguments.
        /// </summary>
        protected static void AddPayload(List<object> args, Dictionary<string, JToken> details, List<object> arguments, Dictionary<string, JToken> argumentsKw)
        {
            if (details != null)
            {
                args.Add(details);
            }
            else
            {
                args.Add(new JObject());
            }
            // Positional arguments are added whenever either list has entries, so keyword
            // arguments keep their slot; with arguments null and one keyword entry, a null is
            // written before the dictionary.
            if ((arguments != null && arguments.Count > 0) || (argumentsKw != null && argumentsKw.Count > 0))
                args.Add(arguments);
            if (argumentsKw != null && argumentsKw.Count > 0)
                args.Add(argumentsKw);
        }
    }
}
