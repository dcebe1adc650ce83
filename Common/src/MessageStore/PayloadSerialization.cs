/*
 * Frames a payload together with its sequence number as binary data. The layout is an 8-byte
 * double, a 4-byte length, then the payload bytes. Serialize writes this through a BinaryWriter
 * into a stream from the pooled factory, and Deserialize reads the fields back in the same order.
 */
using System.IO;
using TrouterLibrary.Interfaces;

namespace Common.MessageStore
{
    public sealed class PayloadSerialization : IPayloadSerialization
    {
        private readonly Common.Pooling.IRecyclableMemoryStreamFactory _memoryStreamFactory;
        
        public PayloadSerialization(Common.Pooling.IRecyclableMemoryStreamFactory memoryStreamFactory) 
            => _memoryStreamFactory = memoryStreamFactory;

        public byte[] Serialize(byte[] payload, double sequenceNumber)
        {
            // This is the exact frame size, passed to the factory as the expected size. For
            // example, a 100-byte payload gives 8 + 4 + 100 = 112.
            int resultSize = sizeof(double) + sizeof(int) + payload.Length;

            using var stream = _memoryStreamFactory.GetStream(resultSize);
            using var writer = new BinaryWriter(stream);
            writer.Write(sequenceNumber);
            writer.Write(payload.Length);
            writer.Write(payload);
            
            // ToArray copies the written bytes out before the using declarations dispose the
            // writer and stream.
            return stream.ToArray();
        }
        public (byte[] payload, double sequenceNumber) Deserialize(byte[] serialized)
        {
            using var memStream = new MemoryStream(serialized);
            using var reader = new BinaryReader(memStream);
            var sequenceNumber = reader.ReadDouble();
            var payloadLength = reader.ReadInt32();
            // BinaryReader.ReadBytes returns fewer bytes than requested when the data runs out,
            // rather than throwing.
            var payload = reader.ReadBytes(payloadLength);
            return (payload, sequenceNumber);
        }
    }
}
