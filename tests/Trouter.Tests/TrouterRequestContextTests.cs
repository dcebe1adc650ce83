using System;
using System.Collections.Generic;
using Common.DataStructures;
using Common.MessageStore;
using Common.Util;
using Microsoft.Extensions.Logging.Abstractions;
using TrouterLibrary.Interfaces;
using Xunit;
using Mode = Common.DataStructures.TrouterRequestContext.DeliveryMode;

namespace Trouter.Tests
{
    /// <summary>Delivery parameters a forwarded request takes from its Trouter-Timeout and X-Trouter-Delivery-Control headers.</summary>
    public sealed class TrouterRequestContextTests
    {
        private static (bool valid, TrouterRequestContext context) Detect(bool mstoreEnabled, params (string name, string value)[] headers)
        {
            var config = Fake<ICommonConfiguration>.With(new Dictionary<string, object>
            {
                ["MStoreEnabled"] = mstoreEnabled,
                ["ForwardingTimeout"] = TimeSpan.FromSeconds(10),
                ["HttpIdleConnectionTimeout"] = TimeSpan.FromSeconds(20),
                ["MaxMessageTTL"] = TimeSpan.FromHours(1),
            });
            var context = new TrouterRequestContext(NullLoggerFactory.Instance);
            foreach (var (name, value) in headers)
            {
                context.RequestHeaders[name] = value;
            }
            return (context.DetectDeliveryParams(new Options<ICommonConfiguration>(config)), context);
        }

        [Fact]
        public void DeliveryControl_SetsModePriorityFlowAndTtls_CaseInsensitively()
        {
            var (valid, context) = Detect(true, ("x-trouter-delivery-control", "Async; TTL=30 ; prio=High; flow=Calls"));

            Assert.True(valid);
            Assert.Equal(Mode.Async, context.Mode);
            Assert.Equal(Priority.High, context.Priority);
            Assert.Equal("calls", context.FlowTag);
            Assert.Equal(TimeSpan.FromSeconds(30), context.IncomingTtl);
            Assert.Equal(TimeSpan.FromSeconds(30), context.MessageTtl);
            // The request may last no longer than the idle connection timeout less 2 seconds.
            Assert.Equal(TimeSpan.FromSeconds(18), context.RequestTtl);
        }

        [Fact]
        public void TrouterTimeout_WinsOverTheControlTtl_AndSmallValuesAreSeconds()
        {
            var (_, millis) = Detect(true, ("Trouter-Timeout", "1500"), ("X-Trouter-Delivery-Control", "ttl=30"));
            var (_, seconds) = Detect(true, ("Trouter-Timeout", "5"));
            var (_, none) = Detect(true);

            Assert.Equal(TimeSpan.FromMilliseconds(1500), millis.RequestTtl);
            Assert.Equal(TimeSpan.FromSeconds(5), seconds.RequestTtl);
            Assert.Equal(TimeSpan.FromSeconds(10), none.RequestTtl);
            Assert.Equal(TimeSpan.FromHours(1), none.MessageTtl);
            Assert.Equal(TrouterDateTimeUtil.MinimumTtl, Detect(true, ("Trouter-Timeout", "0")).context.RequestTtl);
        }

        [Fact]
        public void TrySyncTtl_IsCutToTheRequestTtl_AndOtherModesWaitTheWholeRequest()
        {
            var (_, trySync) = Detect(true, ("X-Trouter-Delivery-Control", "try-sync; try-sync-ttl=4; ttl=8"));
            var (_, cut) = Detect(true, ("X-Trouter-Delivery-Control", "try-sync; try-sync-ttl=60; ttl=8"));
            var (_, sync) = Detect(true, ("X-Trouter-Delivery-Control", "sync; ttl=8"));
            var (_, legacy) = Detect(true, ("Trouter-Timeout", "8"));

            Assert.Equal(TimeSpan.FromSeconds(4), trySync.TrySyncTtl);
            Assert.Equal(TimeSpan.FromSeconds(8), cut.TrySyncTtl);
            Assert.Equal(sync.RequestTtl, sync.TrySyncTtl);
            Assert.Equal(Mode.Legacy, legacy.Mode);
            Assert.Equal(legacy.RequestTtl, legacy.TrySyncTtl);
        }

        [Fact]
        public void BadPriorityOrEmptyFlow_FailTheRequest_AndNoStoreIgnoresTheControl()
        {
            Assert.False(Detect(true, ("X-Trouter-Delivery-Control", "prio=urgent")).valid);
            Assert.False(Detect(true, ("X-Trouter-Delivery-Control", "flow=")).valid);

            var (valid, context) = Detect(false, ("X-Trouter-Delivery-Control", "async; prio=urgent"));
            Assert.True(valid);
            Assert.Equal(Mode.Legacy, context.Mode);
            Assert.Equal(Priority.Normal, context.Priority);
        }
    }
}
