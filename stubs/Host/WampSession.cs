// Plain stand-in for the host program that loads the WAMP session library and carries its frames.
using System;

namespace Intel.Ita
{
    public interface IWampSessionFactory
    {
        WampSession GetWampSession(WampEncoding encoding);
    }

    /// <summary>
    /// The host hands each incoming frame to ReceiveMessage and takes each outgoing frame from
    /// MessageSent.
    /// </summary>
    public abstract class WampSession
    {
        protected WampSession(WampEncoding encoding)
        {
            this.Encoding = encoding;
        }

        public WampEncoding Encoding { get; private set; }

        public event Action<IWampMessage> MessageSent;

        public abstract void ReceiveMessage(IWampMessage msg);

        public abstract void CloseSession(string reason);

        protected void OnSendMessage(IWampMessage msg)
        {
            var handler = this.MessageSent;
            if (handler != null)
                handler(msg);
        }
    }
}
