// Stand-in for the WampSharp package, which is not served here: MsgPack frames, converted to and
// from JSON by the MessagePack package.
using MessagePack;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace WampSharp.Binding
{
    public class JTokenMsgpackBinding
    {
        private readonly JTokenJsonBinding _json = new JTokenJsonBinding();

        public WampMessage<JToken> Parse(byte[] raw)
        {
            return this._json.Parse(MessagePackSerializer.ConvertToJson(raw));
        }

        public byte[] Format(WampMessage<object> message)
        {
            return MessagePackSerializer.ConvertFromJson(this._json.Format(message));
        }
    }
}
