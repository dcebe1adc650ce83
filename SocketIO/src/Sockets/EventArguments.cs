/*
 * Holds an event's arguments as a JSON array string; a null string becomes "[]".
 */
namespace SocketIO.Sockets
{
    public class EventArguments : IEventArguments
    {
        private readonly string _json;

        public EventArguments(string jsonArrayString) => _json = jsonArrayString ?? "[]";

        public string ToJson() => _json;
    }
}
