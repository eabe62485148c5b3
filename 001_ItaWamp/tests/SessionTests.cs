/*
 * Exercises sessions end to end. Handler classes are registered with a factory of ErrorSession,
 * frames written as JSON text are fed in, and each frame a session sends is captured as a JArray
 * in a shared list. Handlers shows that endpoints written with slashes and mixed case are reached
 * by dotted URIs in another case. Each Bad class and NullResult breaks one rule. xUnit makes a new
 * SessionTests for every fact, so each test starts with fresh handlers, factory, capture list and
 * default session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Ita;
using Ita.Wamp;
using Ita.Wamp.Attributes;
using Ita.Wamp.Exceptions;
using Ita.Wamp.HandlerInstance;
using Ita.Wamp.Messages;
using MessagePack;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;
using Xunit;

namespace Ita.Wamp.Tests
{
    public class Handlers
    {
        /// <summary>
        /// Records the ids given to the unsubscribe handler, so that tests can check which
        /// subscriptions ended.
        /// </summary>
        public readonly List<ulong> Unsubscribed = new List<ulong>();

        /// <summary>
        /// Two attributes register this one method under two endpoints; the optional second
        /// parameter is accepted, unlike the required one in RequiredExtraParameter.
        /// </summary>
        [CallHandler("Api/Add")]
        [CallHandler("api/plus")]
        public MessageResult Add(MessageCall call, int unused = 0)
        {
            // Each argument is cast to int and summed, so the arguments [1, 2, 3] are answered
            // with [6].
            return new MessageResult {RequestId = call.RequestId, Arguments = new List<object> {call.Arguments.Sum(a => (int) a)}};
        }

        [CallHandler("api/fail")]
        public MessageError Fail(MessageCall call)
        {
            // ErrorType names the kind of request being answered, and it appears as the second
            // element of the ERROR frame, 48 for a call.
            return new MessageError {ErrorType = WampMessageType.v2Call, RequestId = call.RequestId, Error = "app.error.failed"};
        }

        [SubscribeHandler("Feed/News")]
        public void Subscribe(SubscriptionInfo info)
        {
            // Sends an event from inside the subscribe handler; the tests expect it right after
            // SUBSCRIBED, with the topic as its first argument.
            info.SendEvent(new MessageEvent {SubscriptionId = info.Id, PublicationId = info.PublicationId, Arguments = new List<object> {info.Topic}});
        }

        [UnsubscribeHandler("feed/news")]
        public void Unsubscribe(ulong id)
        {
            this.Unsubscribed.Add(id);
        }
    }

    /// <summary>
    /// Each class breaks one rule: a first parameter that is not a MessageCall, a required second
    /// parameter, a non-message return type, a wrong subscribe or unsubscribe parameter, or a null
    /// result.
    /// </summary>
    public class BadFirstParameter { [CallHandler("x")] public MessageResult M(string call) { return null; } }
    public class RequiredExtraParameter { [CallHandler("x")] public MessageResult M(MessageCall call, int n) { return null; } }
    public class BadReturnType { [CallHandler("x")] public string M(MessageCall call) { return null; } }
    public class BadSubscribeParameter { [SubscribeHandler("x")] public void M(MessageCall call) { } }
    public class BadUnsubscribeParameter { [UnsubscribeHandler("x")] public void M(string id) { } }
    public class NullResult { [CallHandler("api/null")] public MessageResult M(MessageCall call) { return null; } }

    /// <summary>
    /// A host's custom session, which is how ErrorReceived is reached.
    /// </summary>
    public class ErrorSession : Session
    {
        public readonly List<MessageError> Errors = new List<MessageError>();

        public ErrorSession(WampEncoding encoding, List<IHandlerInstance> handlers) : base(encoding, handlers)
        {
            this.ErrorReceived += (sender, error) => this.Errors.Add(error);
        }
    }

    public class SessionTests
    {
        private readonly Handlers _handlers = new Handlers();
        private readonly SessionFactory<ErrorSession> _factory = new SessionFactory<ErrorSession>();
        /// <summary>
        /// Holds every frame the sessions send, decoded as JSON; Send reads the newest one as the
        /// reply.
        /// </summary>
        private readonly List<JArray> _sent = new List<JArray>();
        private readonly ErrorSession _session;

        public SessionTests()
        {
            // Registering by instance makes the handlers run on _handlers, so the test can check
            // its Unsubscribed list.
            this._factory.RegisterCallHandler(this._handlers);
            this._factory.RegisterSubscriptionHandler(this._handlers);
            this._session = this.Open(WampEncoding.Json, this._sent);
        }

        private ErrorSession Open(WampEncoding encoding, List<JArray> sent)
        {
            var session = (ErrorSession) this._factory.GetWampSession(encoding);
            session.MessageSent += msg => sent.Add(JArray.Parse(encoding == WampEncoding.Json
                ? ((WampMessageJson) msg).Json
                : MessagePackSerializer.ConvertToJson(((WampMessageMsgPack) msg).MsgPack)));
            return session;
        }

        private JArray Send(string frame, WampSession session = null)
        {
            session = session ?? this._session;
            // Count is read first so that input without a reply returns null, not an older frame.
            // This works for other sessions too, because every Open call here passes _sent.
            var count = this._sent.Count;
            // JSON text is re-encoded as MessagePack for sessions in that encoding, so every test
            // writes its frames as JSON.
            session.ReceiveMessage(session.Encoding == WampEncoding.Json
                ? (IWampMessage) new WampMessageJson(frame)
                : new WampMessageMsgPack {MsgPack = MessagePackSerializer.ConvertFromJson(frame)});
            // Only the last frame is returned; when one input yields several, such as SUBSCRIBED
            // then EVENT, the test reads the earlier ones from _sent.
            return this._sent.Count > count ? this._sent.Last() : null;
        }

        private static void AssertError(JArray frame, int requestType, ulong requestId, string error)
        {
            Assert.Equal(new object[] {8, requestType, requestId, error}, new object[] {(int) frame[0], (int) frame[1], (ulong) frame[2], (string) frame[4]});
        }

        [Fact]
        public void RegistersHandlersByTypeAndInstance()
        {
            var factory = new SessionFactory<Session>();
            // Three matches the call attributes in Handlers, and two matches its subscribe and
            // unsubscribe ones.
            Assert.Equal(3, factory.RegisterCallHandler(typeof (Handlers)));
            Assert.Equal(2, factory.RegisterSubscriptionHandler(new Handlers()));
            // The call goes to _session, which the constructor's registrations built, not to this
            // new factory; it shows that API.PLUS matches api/plus.
            Assert.Equal("[50,1,{},[5]]", this.Send("[48, 1, {}, \"API.PLUS\", [2, 3]]").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void RefusesInvalidHandlers()
        {
            // Signature and return-type faults are raised at registration. The last two lines show
            // that the constructor's registration of Handlers blocks a second registration by
            // type.
            Assert.Throws<MethodSignatureMismatchException>(() => this._factory.RegisterCallHandler(typeof (BadFirstParameter)));
            Assert.Throws<MethodSignatureMismatchException>(() => this._factory.RegisterCallHandler(typeof (RequiredExtraParameter)));
            Assert.Throws<MethodReturnTypeMismatchException>(() => this._factory.RegisterCallHandler(typeof (BadReturnType)));
            Assert.Throws<MethodSignatureMismatchException>(() => this._factory.RegisterSubscriptionHandler(typeof (BadSubscribeParameter)));
            Assert.Throws<MethodSignatureMismatchException>(() => this._factory.RegisterSubscriptionHandler(typeof (BadUnsubscribeParameter)));
            Assert.Throws<HandlerAlreadyRegisteredException>(() => this._factory.RegisterCallHandler(typeof (Handlers)));
            Assert.Throws<HandlerAlreadyRegisteredException>(() => this._factory.RegisterSubscriptionHandler(typeof (Handlers)));
        }

        [Fact]
        public void CallIsAnsweredWithResultOrError()
        {
            Assert.Equal("[50,7,{},[6]]", this.Send("[48, 7, {}, \"api.add\", [1, 2, 3]]").ToString(Newtonsoft.Json.Formatting.None));
            AssertError(this.Send("[48, 8, {}, \"api.fail\"]"), 48, 8, "app.error.failed");
            AssertError(this.Send("[48, 9, {}, \"api.missing\"]"), 48, 9, "wamp.error.no_such_procedure");
        }

        [Fact]
        public void HandlerReturningNothingThrows()
        {
            this._factory.RegisterCallHandler(typeof (NullResult));
            // A null result passes registration, but it throws out of ReceiveMessage when
            // dispatched.
            Assert.Throws<InvalidReturnType>(() => this.Send("[48, 1, {}, \"api.null\"]"));
        }

        [Fact]
        public void SubscribeEventAndUnsubscribe()
        {
            // One SUBSCRIBE yields two frames, SUBSCRIBED and then the handler's EVENT, which the
            // test reads from _sent by position.
            this.Send("[32, 1, {}, \"feed.news\"]");
            var subscribed = this._sent[0];
            var id = (ulong) subscribed[2];
            Assert.Equal(new object[] {33, 1UL}, new object[] {(int) subscribed[0], (ulong) subscribed[1]});
            Assert.InRange(id, 1UL, 1UL << 53);
            var evt = this._sent[1];
            // EVENT carries the subscription id at index 1 and its positional arguments at index
            // 4.
            Assert.Equal(new object[] {36, id, "feed.news"}, new object[] {(int) evt[0], (ulong) evt[1], (string) evt[4][0]});

            Assert.Equal("[35,2]", this.Send("[34, 2, " + id + "]").ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] {id}, this._handlers.Unsubscribed);
        }

        [Fact]
        public void SubscriptionErrors()
        {
            this.Send("[32, 1, {}, \"feed.news\"]");
            // A second subscription to the same topic in one session is refused with
            // invalid_topic, as is a topic that has no handler.
            AssertError(this.Send("[32, 2, {}, \"feed.news\"]"), 32, 2, "wamp.error.invalid_topic");
            AssertError(this.Send("[32, 3, {}, \"feed.other\"]"), 32, 3, "wamp.error.invalid_topic");
            AssertError(this.Send("[34, 4, 12345]"), 34, 4, "wamp.error.no_such_subscription");
            Assert.Empty(this._handlers.Unsubscribed);
        }

        [Fact]
        public void GoodbyeIsAnsweredWithGoodbye()
        {
            Assert.Equal("[6,{},\"wamp.error.goodbye_and_out\"]", this.Send("[6, {}, \"wamp.close.normal\"]").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void InvalidFramesAreAnsweredWithInvalidPayload()
        {
            // Malformed frames get an ERROR with 8 in the request-type slot and request id 0. The
            // cases are missing arguments, a HELLO frame, a non-numeric request id, options that
            // are not an object, and an ERROR with a bad request id.
            AssertError(this.Send("[48, 5, {}]"), 8, 0, "wamp.error.invalid_payload");
            AssertError(this.Send("[32, 5, {}]"), 8, 0, "wamp.error.invalid_payload");
            AssertError(this.Send("[1, \"realm\", {}]"), 8, 0, "wamp.error.invalid_payload");
            AssertError(this.Send("[48, \"x\", {}, \"api.add\"]"), 8, 0, "wamp.error.invalid_payload");
            AssertError(this.Send("[48, 6, [1], \"api.add\"]"), 8, 0, "wamp.error.invalid_payload");
            AssertError(this.Send("[8, 48, \"x\", {}, \"app.error.failed\"]"), 8, 0, "wamp.error.invalid_payload");
        }

        [Fact]
        public void IncomingErrorRaisesErrorReceived()
        {
            // An incoming ERROR gets no reply and is delivered through ErrorReceived, where type
            // 36 reads as v2Event.
            Assert.Null(this.Send("[8, 36, 4, {}, \"app.error.rejected\"]"));
            var error = Assert.Single(this._session.Errors);
            Assert.Equal(new object[] {WampMessageType.v2Event, 4UL, "app.error.rejected"}, new object[] {error.ErrorType, error.RequestId, error.Error});
        }

        [Fact]
        public void CloseSessionEndsOnlyThatSession()
        {
            var other = this.Open(WampEncoding.Json, this._sent);
            var id = (ulong) this.Send("[32, 1, {}, \"feed.news\"]")[2];
            // After closing, this session no longer has the subscription and answers calls with
            // no_such_procedure, while the other session still dispatches them.
            this._session.CloseSession("wamp.close.normal");

            AssertError(this.Send("[34, 2, " + id + "]"), 34, 2, "wamp.error.no_such_subscription");
            AssertError(this.Send("[48, 3, {}, \"api.add\", [1]]"), 48, 3, "wamp.error.no_such_procedure");
            Assert.Equal("[50,4,{},[1]]", this.Send("[48, 4, {}, \"api.add\", [1]]", other).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void MsgPackFramesAreAnsweredInMsgPack()
        {
            var session = this.Open(WampEncoding.MsgPack, this._sent);
            Assert.Equal("[50,1,{},[3]]", this.Send("[48, 1, {}, \"api.add\", [1, 2]]", session).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(36, (int) this.Send("[32, 2, {}, \"feed.news\"]", session)[0]);
            // SUBSCRIBED is second to last, just before the EVENT that Send returned.
            var id = (ulong) this._sent[this._sent.Count - 2][2];
            Assert.Equal("[35,3]", this.Send("[34, 3, " + id + "]", session).ToString(Newtonsoft.Json.Formatting.None));
            AssertError(this.Send("[48, 4, {}]", session), 8, 0, "wamp.error.invalid_payload");
        }
    }
}
