namespace SocketIO.Sockets
{
    using System.Net;

    /// <summary>
    /// The handshaker's answer: only Authorized lets the socket connect.
    /// </summary>
    public interface IHandshakeResponse
    {
        HttpStatusCode StatusCode { get; }

        string Location { get; }

        bool ConnectionClose { get; set; }

        void Authorized();

        void Unauthorized();

        void BadRequest();

        void Redirect(string location);

        void Unavailable();

        bool IsAuthorized();
    }
}
