/*
 * Two converters between byte arrays and message parts: one for metadata as control plus context,
 * one for the payload plus its sequence number.
 */
namespace Common.MessageStore
{
    public interface IMetadataSerialization
    {
        byte[] Serialize(MessageControl control, MessageContext context);
        (MessageControl control, MessageContext context) Deserialize(byte[] data);
    }

    public interface IPayloadSerialization
    {
        byte[] Serialize(byte[] payload, double sequenceNumber);
        (byte[] payload, double sequenceNumber) Deserialize(byte[] serialized);
    }
}
