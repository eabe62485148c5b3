// Plain stand-in for the host program that loads the WAMP session library and carries its frames.
namespace Intel.Ita
{
    public enum WampEncoding
    {
        Json,
        MsgPack
    }
}
