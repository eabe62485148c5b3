using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// Outgoing message base class.
    /// </summary>
    public abstract class MessageOut : Message
    {
        /// <summary>
        /// Base for messages this server sends.
        /// </summary>
        protected MessageOut(WampMessageType messageType)
            : base(messageType)
        {
        }

        /// <summary>
        /// Builds the argument array passed to the encoding formatter.
        /// </summary>
        internal abstract WampMessage<object> CreateWampMessage();
    }
}
