// Stand-in for the WampSharp package, which is not served here: only the members that
// Ita.Wamp calls. A frame is [type code, arguments...].
namespace WampSharp.Core.Message
{
    public enum WampMessageType
    {
        Unknown = 0,
        v2Goodbye = 6,
        v2Error = 8,
        v2Subscribe = 32,
        v2Subscribed = 33,
        v2Unsubscribe = 34,
        v2Unsubscribed = 35,
        v2Event = 36,
        v2Call = 48,
        v2Result = 50
    }

    public class WampMessage<TMessage>
    {
        public WampMessageType MessageType { get; set; }
        /// <summary>
        /// The frame's elements after its type code.
        /// </summary>
        public TMessage[] Arguments { get; set; }
    }
}
