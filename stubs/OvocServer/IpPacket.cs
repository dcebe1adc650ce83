// Stand-in for the public OVOC server's tunnel endpoint: the IPv4 header fields it routes by, and
// the answer to an ICMP echo request.

using System;
using System.Net;

namespace Stubs.OvocServer
{
    public static class IpPacket
    {
        /// <summary>The destination of an IPv4 packet; null for anything else.</summary>
        public static IPAddress Destination(byte[] packet)
        {
            if (packet.Length < 20 || packet[0] >> 4 != 4)
            {
                return null;
            }
            return new IPAddress(new ReadOnlySpan<byte>(packet, 16, 4));
        }

        /// <summary>The echo reply to an ICMP echo request (same id, sequence and data); null for another packet.</summary>
        public static byte[] EchoReply(byte[] request)
        {
            int headerLength = (request[0] & 0x0F) * 4;
            if (request[9] != 1 || request.Length < headerLength + 8 || request[headerLength] != 8)
            {
                return null;
            }
            byte[] reply = (byte[])request.Clone();
            Array.Copy(request, 16, reply, 12, 4);
            Array.Copy(request, 12, reply, 16, 4);
            reply[8] = 64;
            reply[headerLength] = 0;
            SetChecksum(reply, 0, headerLength, 10);
            SetChecksum(reply, headerLength, reply.Length - headerLength, headerLength + 2);
            return reply;
        }

        /// <summary>The internet checksum of length bytes from offset, written at position.</summary>
        private static void SetChecksum(byte[] packet, int offset, int length, int position)
        {
            packet[position] = 0;
            packet[position + 1] = 0;
            uint sum = 0;
            for (int i = 0; i < length; i += 2)
            {
                sum += (uint)(packet[offset + i] << 8 | (i + 1 < length ? packet[offset + i + 1] : 0));
            }
            while (sum >> 16 != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            packet[position] = (byte)(~sum >> 8);
            packet[position + 1] = (byte)~sum;
        }
    }
}
