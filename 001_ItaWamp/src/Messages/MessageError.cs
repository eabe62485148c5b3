/*
 * Represents a WAMP error message in both directions: one constructor reads an incoming error from
 * its argument array, and CreateWampMessage writes an outgoing one. ErrorType holds the type of
 * the request that failed, while the message's own type is always set to v2Error by the base. An
 * outgoing error must have a non-empty Error name. Details default to an empty object, and the
 * trailing argument lists are written only when they have entries.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageError : MessageOut
    {
        private enum ArgumentIndex
        {
            MessageType = 0,
            RequestId = 1,
            Details = 2,
            Error = 3,
            Arguments = 4,
            ArgumentsKw = 5,
        }

        public WampMessageType ErrorType { get; set; }
        public Dictionary<string, JToken> Details { get; set; }
        public string Error { get; set; }
        public List<JToken> Arguments { get; internal set; }
        public Dictionary<string, JToken> ArgumentsKw { get; internal set; }
        
        public MessageError()
            : base(WampMessageType.v2Error)
        {
        }

        public MessageError(WampMessage<JToken> wampMessage)
            : base(WampMessageType.v2Error)
        {
            // At least four entries are needed, up to and including the error name; three or fewer
            // throws.
            if (wampMessage.Arguments == null || wampMessage.Arguments.Length <= (int) ArgumentIndex.Error)
                throw new InvalidMessageException("Error message is missing required arguments.");

            // Update the error type to the type of the request that failed
            if (Enum.IsDefined(typeof (WampMessageType), (int) wampMessage.Arguments[(int) ArgumentIndex.MessageType]))
            {
                this.ErrorType = (WampMessageType)(int)wampMessage.Arguments[(int)ArgumentIndex.MessageType];
            }
            else
            {
                // Set it to be unknown message type instead
                this.ErrorType = WampMessageType.Unknown;
            }

            this.RequestId = (ulong) wampMessage.Arguments[(int) ArgumentIndex.RequestId];
            // A non-empty array here fails the JObject cast inside ToDictionary, while a primitive
            // or empty token gives an empty dictionary.
            this.Details = this.ToDictionary(wampMessage.Arguments[(int) ArgumentIndex.Details]);
            this.Error = wampMessage.Arguments[(int) ArgumentIndex.Error].ToString();
            if(wampMessage.Arguments.Length > (int) ArgumentIndex.Arguments)
                this.Arguments = this.ToList(wampMessage.Arguments[(int) ArgumentIndex.Arguments]);
            if (wampMessage.Arguments.Length > (int) ArgumentIndex.ArgumentsKw)
                this.ArgumentsKw = this.ToDictionary(wampMessage.Arguments[(int) ArgumentIndex.ArgumentsKw]);
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            if (string.IsNullOrEmpty(this.Error))
                throw new InvalidMessageException("Error must contain a value.");

            List<object> arguments = new List<object> { (int) this.ErrorType, this.RequestId };
            if (this.Details != null)
            {
                arguments.Add(this.Details);
            }
            else
            {
                arguments.Add(new JObject());
            }
            arguments.Add(this.Error);
            // The positional list is written whenever either list has entries, because keyword
            // arguments can only follow it; for example, an empty Arguments and a one-key
            // ArgumentsKw give [type, id, details, error, Arguments, ArgumentsKw].
            if ((this.Arguments != null && this.Arguments.Count > 0) || (this.ArgumentsKw != null && this.ArgumentsKw.Count > 0))
                arguments.Add(this.Arguments);
            if (this.ArgumentsKw != null && this.ArgumentsKw.Count > 0)
                arguments.Add(this.ArgumentsKw);
            
            return new WampMessage<object> { MessageType = this.MessageType, Arguments = arguments.ToArray() };
        }
    }
}
