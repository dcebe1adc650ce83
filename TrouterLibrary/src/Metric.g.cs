using Microsoft.R9.Extensions.Logging;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Telemetry;

namespace TrouterLibrary;

using TrouterLibrary;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
internal static class Metric
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    public static ForwarderResponseMetric CreateForwarderResponse(global::Microsoft.R9.Extensions.Metering.IMeter meter)
        => global::TrouterLibrary.GeneratedCounterMetricFactory.CreateForwarderResponseMetric(meter);

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    public static ClientAuthenticationResultMetric CreateClientAuthenticationResultMetric(global::Microsoft.R9.Extensions.Metering.IMeter meter)
        => global::TrouterLibrary.GeneratedCounterMetricFactory.CreateClientAuthenticationResultMetric(meter);

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    public static FailedConnectionAttemptMetric CreateFailedConnectionAttemptMetric(global::Microsoft.R9.Extensions.Metering.IMeter meter)
        => global::TrouterLibrary.GeneratedCounterMetricFactory.CreateFailedConnectionAttemptMetric(meter);

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    public static AllocationRequestMetric CreateAllocationRequestMetric(global::Microsoft.R9.Extensions.Metering.IMeter meter)
        => global::TrouterLibrary.GeneratedCounterMetricFactory.CreateAllocationRequestMetric(meter);

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    public static MissingSecWebSocketKeyMetric CreateMissingSecWebSocketKeyMetric(this global::Microsoft.R9.Extensions.Metering.IMeter meter)
        => global::TrouterLibrary.GeneratedCounterMetricFactory.CreateMissingSecWebSocketKeyMetric(meter);
}
