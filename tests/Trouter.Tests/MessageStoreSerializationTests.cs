using System;
using System.Collections.Generic;
using System.Text;
using Common.MessageStore;
using Xunit;

namespace Trouter.Tests
{
    /// <summary>What the message store keeps per message: metadata as short-key JSON, the payload in a binary frame.</summary>
    public sealed class MessageStoreSerializationTests
    {
        [Fact]
        public void Metadata_RoundTripsThroughShortKeys()
        {
            var control = new MessageControl
            {
                State = MessageState.Delivered,
                ExpirationTime = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Priority = Priority.High,
                FlowTag = "calls",
                SequenceNumber = 12.5,
                Id = 7,
            };
            var context = new MessageContext
            {
                DeploymentName = "d1",
                ClientCName = "cn",
                ReceivedTime = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                ShortUrl = "/x",
                CorrelationIDs = new Dictionary<string, string> { ["MS-CV"] = "cv.1" },
            };

            byte[] data = new MetadataSerialization().Serialize(control, context);
            var (readControl, readContext) = new MetadataSerialization().Deserialize(data);

            Assert.Equal(
                "{\"c\":{\"exp\":\"2030-01-02T03:04:05Z\",\"prio\":10,\"seq\":12.5,\"id\":7,\"s\":2,\"tag\":\"calls\"},"
                + "\"x\":{\"dn\":\"d1\",\"cn\":\"cn\",\"rt\":\"2030-01-01T00:00:00Z\",\"su\":\"/x\",\"cids\":{\"MS-CV\":\"cv.1\"}}}",
                Encoding.UTF8.GetString(data));
            Assert.Equal(control.ExpirationTime, readControl.ExpirationTime);
            Assert.Equal((MessageState.Delivered, Priority.High, "calls", 12.5, 7), (readControl.State, readControl.Priority, readControl.FlowTag, readControl.SequenceNumber, readControl.Id));
            Assert.Equal(("d1", "cn", "/x", "cv.1"), (readContext.DeploymentName, readContext.ClientCName, readContext.ShortUrl, readContext.CorrelationIDs["MS-CV"]));
            Assert.Equal(context.ReceivedTime, readContext.ReceivedTime);
        }

        [Fact]
        public void Metadata_LeftOutFieldsTakeTheirDefaults()
        {
            var (control, context) = new MetadataSerialization().Deserialize(Encoding.UTF8.GetBytes("{\"c\":{\"id\":3},\"x\":null}"));

            Assert.Equal((MessageState.Pending, Priority.Normal, string.Empty, 3), (control.State, control.Priority, control.FlowTag, control.Id));
            Assert.Null(context);
        }

        [Fact]
        public void Payload_IsFramedWithSequenceNumberAndLength_AndRoundTrips()
        {
            var serialization = new PayloadSerialization(new MemoryStreamFactory());
            byte[] payload = Encoding.UTF8.GetBytes("{\"body\":1}");

            byte[] data = serialization.Serialize(payload, 42.25);
            var (readPayload, sequenceNumber) = serialization.Deserialize(data);

            Assert.Equal(8 + 4 + payload.Length, data.Length);
            Assert.Equal(42.25, BitConverter.ToDouble(data, 0));
            Assert.Equal(payload.Length, BitConverter.ToInt32(data, 8));
            Assert.Equal(payload, readPayload);
            Assert.Equal(42.25, sequenceNumber);
        }
    }
}
