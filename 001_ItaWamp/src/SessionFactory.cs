using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Intel.Ita;
using Ita.Wamp.Attributes;
using Ita.Wamp.Exceptions;
using Ita.Wamp.HandlerInstance;
using Ita.Wamp.Messages;

namespace Ita.Wamp
{
    /// <summary>
    /// Represents a session factory instance that produces new sessions and handles them when required.
    /// </summary>
    /// <typeparam name="TCustomSession">The custom session object to use.</typeparam>
    public class SessionFactory<TCustomSession> : IWampSessionFactory
    {
        // The handlers registered for all sessions
        private readonly List<IHandlerInstance> _handlers = new List<IHandlerInstance>();

        /// <summary>
        /// Creates a new session handler.
        /// </summary>
        /// <param name="encoding">The encoding to use for the session.</param>
        /// <returns>A <see cref="WampSession"/> object that represents the session initiated.</returns>
        public WampSession GetWampSession(WampEncoding encoding)
        {
            // TCustomSession must have a constructor taking (WampEncoding, List<IHandlerInstance>)
            // and must derive from Session, or the cast throws.
            return (Session) Activator.CreateInstance(typeof (TCustomSession), new object[] {encoding, this._handlers});
        }

        /// <summary>
        /// Registers a call handler based on the <see cref="Type"/> provided and populates the session inside.
        /// </summary>
        public int RegisterCallHandler(Type handler)
        {
            // The type needs a public parameterless constructor.
            return this.RegisterCallHandler(Activator.CreateInstance(handler));
        }

        /// <summary>
        /// Registers a call handler based on an instance and marked up methods and populates the session inside.
        /// </summary>
        public int RegisterCallHandler(object handlerInstance)
        {
            // Returns the number of endpoints registered. An endpoint string is lowercased and "/"
            // becomes ".", so "Api/Add" is registered as "api.add".
            var handlerType = handlerInstance.GetType();
            var count = 0;

            // Get all the methods with a Call attribute
            var handlerMethods =
                from m in handlerType.GetMethods() where (m.IsDefined(typeof (CallHandlerAttribute)))
                select m;

            foreach (var method in handlerMethods)
            {
                var argumentsInfo = method.GetParameters();

                // Do we have a valid method signature for call handlers? The first argument needs to be of type MessageCall and all other arguments must be optional.
                if (argumentsInfo.Length == 0 || argumentsInfo[0].ParameterType != typeof (MessageCall) ||
                    argumentsInfo.Any(p => p.Position > 0 && p.IsOptional == false))
                {
                    throw new MethodSignatureMismatchException(
                        string.Format(
                            "{0} Call Handler method must have a MessageCall type as the first parameter. Any additional parameters must be optional.",
                            method.Name
                            )
                        );
                }

                // We should be returning a MessageResult or MessageError type
                if (method.ReturnType != typeof (MessageResult) && method.ReturnType != typeof (MessageError))
                {
                    throw new MethodReturnTypeMismatchException(
                        string.Format(
                            "{0} Call Handler method must have a return type of MessageResult or MessageError.",
                            method.Name
                            )
                        );
                }

                // Go through all the handler attribute values and register handlers for all the endpoints requested
                foreach (
                    var endpoint in
                        method.GetCustomAttributes(typeof (CallHandlerAttribute))
                            .Select(a => ((CallHandlerAttribute) a).Endpoint.ToLowerInvariant().Replace("/", ".")))
                {
                    // Ensure the endpoint is not already being handled by another handler
                    if (string.IsNullOrEmpty(endpoint) || this._handlers.Where(h => h.Type == HandlerTypes.Call).Any(h => h.Endpoint == endpoint))
                        throw new HandlerAlreadyRegisteredException(string.Format("Call handler already registered for endpoint: {0}", endpoint));

                    // Store the handler info in the register so they can be called when clients want to call a specific endpoint
                    this._handlers.Add(new CallHandlerInstance
                    {
                        Endpoint = endpoint,
                        Instance = handlerInstance,
                        Method = method
                    });

                    // Increment the number of handlers registered
                    count++;
                }
            }

            // Registration stops at the first invalid method, but endpoints registered before that
            // stay in the list.
            return count;
        }

        /// <summary>
        /// Registers a subscription handler based on the <see cref="Type"/> provided and populates the session inside.
        /// </summary>
        public int RegisterSubscriptionHandler(Type handler)
        {
            return this.RegisterSubscriptionHandler(Activator.CreateInstance(handler));
        }

        /// <summary>
        /// Registers a subscription handler based on an instance and marked up methods and populates the session inside.
        /// </summary>
        public int RegisterSubscriptionHandler(object handlerInstance)
        {
            var handlerType = handlerInstance.GetType();
            var count = 0;

            // Get all the methods with a Subscribe attribute
            var handlerMethods =
                from m in handlerType.GetMethods() where (m.IsDefined(typeof (SubscribeHandlerAttribute)))
                select m;

            foreach (var method in handlerMethods)
            {
                var argumentsInfo = method.GetParameters();

                // Do we have a valid method signature for subscribe handlers? The first argument needs to be of type SubscriptionInfo and all other arguments must be optional.
                if (argumentsInfo.Length == 0 || argumentsInfo[0].ParameterType != typeof (SubscriptionInfo) ||
                    argumentsInfo.Any(p => p.Position > 0 && p.IsOptional == false))
                {
                    throw new MethodSignatureMismatchException(
                        string.Format(
                            "{0} Subscribe Handler method must have a SubscriptionInfo type as the first parameter. Any additional parameters must be optional.",
                            method.Name
                            )
                        );
                }

                // Go through all the handler attribute values and register handlers for all the endpoints requested
                foreach (
                    var endpoint in
                        method.GetCustomAttributes(typeof (SubscribeHandlerAttribute))
                            .Select(a => ((SubscribeHandlerAttribute) a).Endpoint.ToLowerInvariant().Replace("/", ".")))
                {
                    // Ensure the endpoint is not already being handled by another handler
                    if (string.IsNullOrEmpty(endpoint) || this._handlers.Where(h => h.Type == HandlerTypes.Subscribe).Any(h => h.Endpoint == endpoint))
                        throw new HandlerAlreadyRegisteredException(string.Format("Subscribe handler already registered for endpoint: {0}", endpoint));

                    // Store the handler info in the register so they can be called when clients want to call a specific endpoint
                    this._handlers.Add(new SubscribeHandlerInstance()
                    {
                        Endpoint = endpoint,
                        Instance = handlerInstance,
                        Method = method
                    });

                    // Increment the number of handlers registered
                    count++;
                }
            }

            // Get all the methods with an Unsubscribe attribute
            var unsubscribeMethods =
                from m in handlerType.GetMethods()
                where (m.IsDefined(typeof (UnsubscribeHandlerAttribute)))
                select m;

            // Unsubscribe handlers receive the subscription id as a ulong, not the topic.
            foreach (var method in unsubscribeMethods)
            {
                var argumentsInfo = method.GetParameters();

                // Do we have a valid method signature for unsubscribe handlers? The first argument needs to be of type ulong and all other arguments must be optional.
                if (argumentsInfo.Length == 0 || argumentsInfo[0].ParameterType != typeof (ulong) ||
                    argumentsInfo.Any(p => p.Position > 0 && p.IsOptional == false))
                {
                    throw new MethodSignatureMismatchException(
                        string.Format(
                            "{0} Unsubscribe Handler method must have a ulong type as the first parameter. Any additional parameters must be optional.",
                            method.Name
                            )
                        );
                }

                // Go through all the handler attribute values and register handlers for all the endpoints requested
                foreach (
                    var endpoint in
                        method.GetCustomAttributes(typeof (UnsubscribeHandlerAttribute))
                            .Select(a => ((UnsubscribeHandlerAttribute) a).Endpoint.ToLowerInvariant().Replace("/", ".")))
                {
                    // Ensure the endpoint is not already being handled by another handler
                    if (string.IsNullOrEmpty(endpoint) || this._handlers.Where(h => h.Type == HandlerTypes.Unsubscribe).Any(h => h.Endpoint == endpoint))
                        throw new HandlerAlreadyRegisteredException(string.Format("Unsubscribe handler already registered for endpoint: {0}", endpoint));

                    // Store the handler info in the register so they can be called when clients want to call a specific endpoint
                    this._handlers.Add(new UnsubscribeHandlerInstance()
                    {
                        Endpoint = endpoint,
                        Instance = handlerInstance,
                        Method = method
                    });

                    // Increment the number of handlers registered
                    count++;
                }
            }
            return count;
        }
    }
}
