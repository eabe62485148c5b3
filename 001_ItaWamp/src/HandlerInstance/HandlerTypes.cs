/*
 * Kinds of registered handler, one for each handler attribute.
 */
namespace Ita.Wamp.HandlerInstance
{
    public enum HandlerTypes
    {
        Call,
        Subscribe,
        Unsubscribe
    }
}
