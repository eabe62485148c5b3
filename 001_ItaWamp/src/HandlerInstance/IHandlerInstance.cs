using System.Reflection;

namespace Ita.Wamp.HandlerInstance
{
    /// <summary>
    /// A registered handler method and the instance it is invoked on.
    /// </summary>
    public interface IHandlerInstance
    {
        string Endpoint { get; set; }
        object Instance { get; set; }
        MethodInfo Method { get; set; }
        HandlerTypes Type { get; }
    }
}
