/*
 * Turns a parsed incoming WAMP message into the matching typed message by its type code, and each
 * message constructor validates and reads the argument array.
 */
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Creates incoming message objects based on wamp message type.
    /// </summary>
    public static class MessageFactory
    {
        /// <summary>
        /// Exceptions thrown by those constructors propagate to the caller.
        /// </summary>
        public static Message CreateMessage(WampMessage<JToken> wampMessage)
        {
            switch (wampMessage.MessageType)
            {
                case WampMessageType.v2Error:
                    return new MessageError(wampMessage);
                case WampMessageType.v2Call:
                    return new MessageCall(wampMessage);
                case WampMessageType.v2Subscribe:
                    return new MessageSubscribe(wampMessage);
                case WampMessageType.v2Unsubscribe:
                    return new MessageUnsubscribe(wampMessage);
                case WampMessageType.v2Goodbye:
                    return new MessageGoodbye(wampMessage);
                // Any other type yields null rather than an exception, and Session.RouteMessage
                // answers a null with an invalid_payload error.
                default:
                    return null;
            }
        }
    }
}
