// Stand-in for the WampSharp package, which is not served here: JSON frames through Newtonsoft.Json.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace WampSharp.Binding
{
    public class JTokenJsonBinding
    {
        public WampMessage<JToken> Parse(string raw)
        {
            var frame = JArray.Parse(raw);
            var code = frame.Count > 0 && frame[0].Type == JTokenType.Integer ? (int) frame[0] : 0;
            return new WampMessage<JToken>
            {
                MessageType = Enum.IsDefined(typeof (WampMessageType), code) ? (WampMessageType) code : WampMessageType.Unknown,
                Arguments = frame.Skip(1).ToArray()
            };
        }

        public string Format(WampMessage<object> message)
        {
            var frame = new JArray((int) message.MessageType);
            foreach (var argument in message.Arguments)
                frame.Add(argument == null ? JValue.CreateNull() : JToken.FromObject(argument));
            return frame.ToString(Formatting.None);
        }
    }
}
