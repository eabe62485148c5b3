using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Ita;
using Ita.Wamp.Exceptions;
using Ita.Wamp.HandlerInstance;
using Ita.Wamp.Messages;
using WampSharp.Binding;
using WampSharp.Core.Message;

namespace Ita.Wamp
{
    /// <summary>
    /// Per-connection WAMP session that decodes incoming frames, routes calls and subscriptions to
    /// the shared handler list, and encodes replies in the same encoding the client used.
    /// </summary>
    public class Session : WampSession
    {
        // Contains any handlers that have been registered for this session.
        internal List<IHandlerInstance> RegisteredHandlers;
        // Returns any errors that were received while processing WAMP messages for the session.
        protected event EventHandler<MessageError> ErrorReceived;
        // Stores a lookup of session topics with subscription ids.
        protected Dictionary<ulong, string> SubscribedTopics = new Dictionary<ulong, string>();

        /// <summary>
        /// The handler list is the factory's own list, not a copy, so every session sees the same
        /// registrations.
        /// </summary>
        public Session(WampEncoding encoding, List<IHandlerInstance> handlers)
            : base(encoding)
        {
            // Stored by reference; closing the session drops this reference, not the list.
            this.RegisteredHandlers = handlers;
        }

        /// <summary>
        /// Throws NotSupportedException for any encoding other than Json or MsgPack, before any
        /// routing happens.
        /// </summary>
        public override void ReceiveMessage(IWampMessage msg)
        {
            switch (this.Encoding)
            {
                // Receive a JSON message
                case WampEncoding.Json:
                    var jsonBinding = new JTokenJsonBinding();
                    var jsonJToken = jsonBinding.Parse(((WampMessageJson)msg).Json);
                    this.RouteIncoming(jsonJToken);
                    break;
                // Receive an MsgPack message
                case WampEncoding.MsgPack:
                    var msgpackBinding = new JTokenMsgpackBinding();
                    var msgpackJToken = msgpackBinding.Parse(((WampMessageMsgPack)msg).MsgPack);
                    this.RouteIncoming(msgpackJToken);
                    break;
                default:
                    throw new NotSupportedException("Unknown or unsupported message encoding.");
            }
        }

        /// <summary>
        /// A payload the message factory rejects, or whose request id, options or details fail to
        /// convert, is answered with an invalid_payload error carrying request id 0, since no
        /// request id could be read from it.
        /// </summary>
        private void RouteIncoming(WampMessage<Newtonsoft.Json.Linq.JToken> wampMessage)
        {
            Message message;
            try
            {
                message = MessageFactory.CreateMessage(wampMessage);
            }
            catch (Exception e) when (e is InvalidMessageException || e is FormatException || e is ArgumentException ||
                                      e is InvalidCastException || e is OverflowException)
            {
                this.SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.v2Error,
                    RequestId = 0,
                    Error = "wamp.error.invalid_payload",
                    Details =
                        new Dictionary<string, Newtonsoft.Json.Linq.JToken>
                            {
                                {"message", e.Message}
                            }
                });
                return;
            }
            // The factory returns null for message types it does not build, and RouteMessage
            // answers those with an error.
            this.RouteMessage(message);
        }

        public override void CloseSession(string reason)
        {
            // The list is shared with the factory and every other session created from it, so only
            // this session's view of it is emptied.
            this.RegisteredHandlers = new List<IHandlerInstance>();
            this.SubscribedTopics.Clear();
        }

        /// <summary>
        /// Error messages from the client only raise ErrorReceived and get no reply; a goodbye is
        /// answered with a goodbye.
        /// </summary>
        protected void RouteMessage(Message message)
        {
            if (message is MessageCall)
            {
                this.RouteCallMessage((MessageCall) message);
            }
            else if (message is MessageSubscribe)
            {
                this.AddSubscriber((MessageSubscribe) message);
            }
            else if (message is MessageUnsubscribe)
            {
                this.RemoveSubscriber((MessageUnsubscribe) message);
            }
            else if (message is MessageError)
            {
                if (this.ErrorReceived != null)
                    this.ErrorReceived(this, (MessageError) message);
            }
            else if (message is MessageGoodbye)
            {
                this.SayGoodbye("wamp.error.goodbye_and_out");
            }
            else
            {
                // Also reached when message is null, which is why the request id falls back to 0.
                this.SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.v2Error,
                    RequestId = message != null ? message.RequestId : 0,
                    Error = "wamp.error.invalid_payload",
                    Details =
                        new Dictionary<string, Newtonsoft.Json.Linq.JToken>
                            {
                                {"message", "Unknown or unsupported message type."}
                            }
                });
            }
        }

        private void RouteCallMessage(MessageCall call)
        {
            // Procedure names are lowercased to match, because endpoints are stored lowercased at
            // registration. SingleOrDefault throws if two call handlers share an endpoint.
            var handler =
                this.RegisteredHandlers.Where(h => h.Type == HandlerTypes.Call)
                    .SingleOrDefault(h => h.Endpoint == call.Procedure.ToLowerInvariant());

            // Check the endpoint handler is registered
            if (handler == null)
            {
                // No handler is registered, send back an error message
                this.SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.v2Call,
                    RequestId = call.RequestId,
                    Error = "wamp.error.no_such_procedure",
                    Details =
                        new Dictionary<string, Newtonsoft.Json.Linq.JToken>
                            {{"message", string.Format("Unknown procedure: {0}", call.Procedure)}}
                });
                return;
            }

            // We have a handler, invoke it and return the result
            var result = handler.Method.Invoke(handler.Instance, HandlerArguments(handler, call));

            // Do we have a valid response
            var response = result as MessageResult;
            // Registration accepts methods returning MessageResult or MessageError, so either kind
            // can be sent back.
            if (response == null)
            {
                // Invalid response, return an error?
                var error = result as MessageError;
                if (error == null)
                    throw new InvalidReturnType(
                        "Call Handler returned an unexpected type. Valid types are MessageResult or MessageError.");
                this.SendMessage(error);
            }
            else
            {
                this.SendMessage(response);
            }
        }

        protected void SendMessage(MessageOut message)
        {
            // Messages are only sent for Json and MsgPack encodings; any other encoding sends
            // nothing.
            switch (this.Encoding)
            {
                // Process messages for a JSON encoding
                case WampEncoding.Json:

                    var jsonFormatter = new JTokenJsonBinding();
                    base.OnSendMessage(new WampMessageJson(jsonFormatter.Format(message.CreateWampMessage())));
                    break;
                // Process messages for the MsgPack encoding
                case WampEncoding.MsgPack:

                    var msgpackFormatter = new JTokenMsgpackBinding();
                    base.OnSendMessage(new WampMessageMsgPack {MsgPack = msgpackFormatter.Format(message.CreateWampMessage())});
                    break;
            }
        }

        protected virtual void SayGoodbye(string reason)
        {
            // A null or empty reason falls back to the standard goodbye_and_out reason.
            this.SendMessage(new MessageGoodbye {Reason = string.IsNullOrEmpty(reason) ? "wamp.error.goodbye_and_out" : reason});
        }

        /// <summary>
        /// Each topic can be subscribed to only once per session, and the topic must match a
        /// registered subscribe handler.
        /// </summary>
        protected virtual void AddSubscriber(MessageSubscribe subscription)
        {
            // Validate the subscription request
            if (this.SubscribedTopics.ContainsValue(subscription.Topic))
            {
                this.SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.v2Subscribe,
                    RequestId = subscription.RequestId,
                    Error = "wamp.error.invalid_topic",
                    Details = new Dictionary<string, Newtonsoft.Json.Linq.JToken> {{"message", "Topic already subscribed to."}}
                });
                return;
            }

            var handler =
                this.RegisteredHandlers.Where(h => h.Type == HandlerTypes.Subscribe)
                    .SingleOrDefault(h => h.Endpoint == subscription.Topic.ToLowerInvariant());

            // Check the topic handler is registered
            if (handler == null)
            {
                // No handler is registered, send back an error message
                this.SendMessage(new MessageError
                                     {
                                         ErrorType = WampMessageType.v2Subscribe,
                                         RequestId = subscription.RequestId,
                                         Error = "wamp.error.invalid_topic",
                                         Details = new Dictionary<string, Newtonsoft.Json.Linq.JToken> {{"message", string.Format("Unknown topic: {0}", subscription.Topic)}}
                                     });
                return;
            }

            // Generate a unique subscription id
            var subscriptionId = Helpers.GenerateRandomWampId();
            // Ids are random, so retry until one is not already used in this session.
            while (this.SubscribedTopics.ContainsKey(subscriptionId))
                subscriptionId = Helpers.GenerateRandomWampId();

            // Stores the topic as sent by the client, not lowercased; the duplicate check above
            // compares these stored strings, so case variants of one topic count as different.
            this.SubscribedTopics.Add(subscriptionId, subscription.Topic);

            // Send back a response
            this.SendMessage(new MessageSubscribed {RequestId = subscription.RequestId, SubscriptionId = subscriptionId});

            // Create a delegate to hand to the message handler for sending an event
            var subscribedInfo = new SubscriptionInfo
            {
                Id = subscriptionId,
                Topic = subscription.Topic,
                PublicationId = ((SubscribeHandlerInstance)handler).PublicationId,
                SendEvent = this.SendMessage
            };

            // Any custom subscribed info could be invoked here
            handler.Method.Invoke(handler.Instance, HandlerArguments(handler, subscribedInfo));
        }

        /// <summary>
        /// The unsubscribe handler is optional; the subscription is removed and confirmed whether
        /// or not a handler exists.
        /// </summary>
        protected virtual void RemoveSubscriber(MessageUnsubscribe unsubscribe)
        {
            string topic;
            // An unknown id leaves topic null, which sends the error branch.
            this.SubscribedTopics.TryGetValue(unsubscribe.SubscriptionId, out topic);
            if (!string.IsNullOrEmpty(topic))
            {
                var handler =
                    this.RegisteredHandlers.Where(h => h.Type == HandlerTypes.Unsubscribe)
                        .SingleOrDefault(h => h.Endpoint == topic.ToLowerInvariant());

                // Check the topic handler is registered
                if (handler != null)
                {
                    handler.Method.Invoke(handler.Instance, HandlerArguments(handler, unsubscribe.SubscriptionId));
                }

                this.SubscribedTopics.Remove(unsubscribe.SubscriptionId);

                this.SendMessage(new MessageUnsubscribed {RequestId = unsubscribe.RequestId});
            }
            else
            {
                // Return an error since the session id must be in our supported list of topics
                this.SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.v2Unsubscribe,
                    RequestId = unsubscribe.RequestId,
                    Error = "wamp.error.no_such_subscription",
                    Details = new Dictionary<string, Newtonsoft.Json.Linq.JToken> {{"message", string.Format("Subscription not found: {0}", unsubscribe.SubscriptionId)}}
                });
            }
        }

        /// <summary>
        /// Handlers may have optional parameters after the first; those are passed as Type.Missing
        /// so that they take their default values.
        /// </summary>
        private static object[] HandlerArguments(IHandlerInstance handler, object first)
        {
            var arguments = Enumerable.Repeat(Type.Missing, handler.Method.GetParameters().Length).ToArray();
            arguments[0] = first;
            return arguments;
        }

        public delegate void SendEventDelegate(MessageEvent message);
    }
}
