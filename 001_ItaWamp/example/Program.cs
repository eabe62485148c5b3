/*
 * Relays standard input to one JSON session, a line per frame, until input ends, then closes the
 * session with a normal-close reason. ExampleHandler's endpoints are registered with the factory
 * by type before the session is made, and the session is built from that factory. Frames the
 * session sends reach standard output through MessageSent, which is attached before the first line
 * is fed in so that no reply is lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Ita;
using Ita.Wamp;
using Ita.Wamp.Attributes;
using Ita.Wamp.Messages;

namespace Ita.Wamp.Example
{
    /// <summary>
    /// Does the host's part: hands each line of standard input to a JSON session as one frame and
    /// prints every frame that the session sends.
    /// </summary>
    public static class Program
    {
        public class ExampleHandler
        {
            [CallHandler("Example/Echo")]
            public MessageResult Echo(MessageCall call)
            {
                // A call that carries no arguments is echoed with an empty list, so the RESULT
                // still has a positional argument list.
                return new MessageResult {RequestId = call.RequestId, Arguments = (call.Arguments ?? new List<Newtonsoft.Json.Linq.JToken>()).Cast<object>().ToList()};
            }

            [SubscribeHandler("Example/Ticks")]
            public void Subscribed(SubscriptionInfo info)
            {
                info.SendEvent(new MessageEvent {SubscriptionId = info.Id, PublicationId = info.PublicationId, Arguments = new List<object> {"subscribed to " + info.Topic}});
            }

            [UnsubscribeHandler("Example/Ticks")]
            public void Unsubscribed(ulong subscriptionId)
            {
                Console.WriteLine("unsubscribed " + subscriptionId);
            }
        }

        public static void Main()
        {
            var factory = new SessionFactory<Session>();
            factory.RegisterCallHandler(typeof (ExampleHandler));
            factory.RegisterSubscriptionHandler(typeof (ExampleHandler));

            var session = factory.GetWampSession(WampEncoding.Json);
            session.MessageSent += msg => Console.WriteLine(((WampMessageJson) msg).Json);

            string line;
            while ((line = Console.ReadLine()) != null)
                session.ReceiveMessage(new WampMessageJson(line));
            session.CloseSession("wamp.close.normal");
        }
    }
}
