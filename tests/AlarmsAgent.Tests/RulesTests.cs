using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.Alarms.EventViewer;
using AlarmsAgent.Core.Alarms.PerformanceCounters;
using RestModel.Model;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace AlarmsAgent.Tests
{
    /// <summary>
    /// The rules the alarm jobs rest on: when a counter raises, keeps and clears its alarm, and
    /// which event levels pass the filters.
    /// </summary>
    [Collection("Agent")]
    public class RulesTests
    {
        private readonly AgentFixture _agent;

        public RulesTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public async Task CounterNeedsConsecutiveSamplesToRaiseAndThePercentOffsetToLower()
        {
            _agent.SetCounter("Rules", "Load", "", 0);
            var config = new alarmsPerformanceCountersPerformanceCounter
            {
                id = 500,
                categoryName = "Rules",
                counterName = "Load",
                alertWhen = EAlertWhen.BiggerThanThreshold,
                numOfSamples = 2,
                thresholdAndSeverityList = new[]
                {
                    new ThresholdAndSeverity { threshold = 80, severity = ESeverityType.Minor },
                    new ThresholdAndSeverity { threshold = 90, severity = ESeverityType.Major }
                }
            };
            var handler = new PerformanceCounterHandler(config, 0.05);

            async Task<ESeverityType?> Sample(float value)
            {
                _agent.SetCounter("Rules", "Load", "", value);
                var changes = new ConcurrentDictionary<int, SeverityThresholdExt>();
                await handler.RunPerformaceCounterSample(changes);
                return changes.TryGetValue(500, out SeverityThresholdExt change) ? change.SeverityThreshold.severity : (ESeverityType?)null;
            }

            Assert.Null(await Sample(85));   // one sample over is not enough
            Assert.Null(await Sample(50));   // a sample under starts the count again
            Assert.Null(await Sample(85));
            Assert.Equal(ESeverityType.Major, await Sample(95));
            Assert.Null(await Sample(88));   // under 90, but by less than 5 %
            Assert.Equal(ESeverityType.Minor, await Sample(84));
            Assert.Null(await Sample(78));
            Assert.Equal(ESeverityType.Cleared, await Sample(70));
        }

        [Fact]
        public void EventLevelSetsWhichEntriesAndLevelsPass()
        {
            var levels = new LevelsHandler();
            levels.Init("Warning");
            Assert.True(levels.IsValidLevel(EventLogEntryType.Warning));
            Assert.True(levels.IsValidLevel(EventLogEntryType.Error));
            Assert.False(levels.IsValidLevel(EventLogEntryType.Information));
            Assert.True(levels.IsValidLevel((byte)3));
            Assert.Contains("Level=3", levels.GetLevelQuery());

            levels.Clean();
            levels.Init("Critical");
            Assert.True(levels.IsValidLevel(EventLogEntryType.Error));
            Assert.False(levels.IsValidLevel((byte)2));
            Assert.Equal("(Level=1)", levels.GetNumberLevelQuery());
        }
    }
}
