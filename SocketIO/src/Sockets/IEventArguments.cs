namespace SocketIO.Sockets
{
    /// <summary>
    /// The arguments of a socket.io event, as a JSON array.
    /// </summary>
    public interface IEventArguments
    {
        string ToJson();
    }
}
