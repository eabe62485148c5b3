namespace Ita.Wamp
{
    /// <summary>
    /// Subscription info send to a subscription handler when a new client subscribes to an endpoint.
    /// This is used for manually publishing a event to a subscription via the <see cref="SubscriptionInfo.SendEvent"/> delegate.
    /// </summary>
    public class SubscriptionInfo
    {
        /// <summary>
        /// The subscription id created for the client
        /// </summary>
        public ulong Id { get; set; }
        /// <summary>
        /// The topic/endpoint the client subscribed to.
        /// </summary>
        public string Topic { get; set; }
        /// <summary>
        /// The publication id for events published.
        /// </summary>
        public ulong PublicationId { get; set; }
        /// <summary>
        /// A delegate for sending published messages to the subscriber handling the publishing of the events and setting the subscription id.
        /// </summary>
        public Session.SendEventDelegate SendEvent;
    }
}
