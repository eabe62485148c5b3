// Plain stand-in for the host program that loads the WAMP session library and carries its frames.
namespace Intel.Ita
{
    /// <summary>
    /// One frame as the host carries it.
    /// </summary>
    public interface IWampMessage
    {
    }

    public class WampMessageJson : IWampMessage
    {
        public WampMessageJson(string json)
        {
            this.Json = json;
        }

        public string Json { get; private set; }
    }

    public class WampMessageMsgPack : IWampMessage
    {
        public byte[] MsgPack { get; set; }
    }
}
