/*
 * Carries one raw packet and its source type to EventRead subscribers. Setting Canceled rejects it
 * and makes PublishPacketEvent return false.
 */
using System;

namespace PublicOvocConnectorService.ServerLogic.Handler
{
    internal class PacketEventArgs
    {
        public bool Canceled { get; set; }

        public HandlerEventType Type { get; private set; }

        public Byte[] Packet { get; private set; }

        public PacketEventArgs(HandlerEventType type, Byte[] packet)
        {
            Type = type;
            Packet = packet;
            Canceled = false;
        }
    }
}
