/*
 * Records the outcome of a socket.io handshake as an HTTP status code, plus a redirect location
 * and a connection-close flag. It starts as 500 Internal Server Error until an outcome method is
 * called. Each call overwrites the status, so the last one wins. Only 101 Switching Protocols
 * counts as authorized.
 */
namespace SocketIO.Sockets
{
    using System.Net;

    using TrouterLibrary.Interfaces;

    public class HandshakeResponse : IHandshakeResponse
    {
        public HttpStatusCode StatusCode { get; private set; }
        public string Location { get; private set; }
        public bool ConnectionClose { get; set; }

        public HandshakeResponse()
        {
            StatusCode = HttpStatusCode.InternalServerError;
            Location = null;
        }

        public void Authorized() => StatusCode = HttpStatusCode.SwitchingProtocols;

        public void Unauthorized() => StatusCode = HttpStatusCode.Unauthorized;

        public void BadRequest() => StatusCode = HttpStatusCode.BadRequest;

        public void Redirect(string location)
        {
            StatusCode = HttpStatusCode.Found;
            Location = location;
            ConnectionClose = true;
        }

        public void Unavailable() => StatusCode = HttpStatusCode.ServiceUnavailable;

        public bool IsAuthorized() => StatusCode == HttpStatusCode.SwitchingProtocols;
    }
}
