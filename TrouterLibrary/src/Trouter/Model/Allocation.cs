/*
 * Holds the details of one allocated connection: client and connection ids, address, port and the
 * URLs a client uses. AuthAllocation.ToJsonString reads the ids and URLs but not SignedResource,
 * IPAddress or Port.
 */
using Common.Json;

namespace TrouterLibrary.Trouter.Model
{
    public class Allocation
    {
        public string ConnectedClientID { get; set; }

        public string SignedResource { get; set; }

        public string HealthURL { get; set; }

        public string ConnectionId { get; set; }

        public string IPAddress { get; set; }

        public int Port { get; set; }

        public string SocketIOUrl { get; set; }

        public string SecureUrl { get; set; }

        public string Url { get; set; }
        public string Client2clientUrl { get; set; }
    }
}
