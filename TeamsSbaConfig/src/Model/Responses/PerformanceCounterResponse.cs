/*
 * Pairs a counter path string with its CookedValue, which is held as a double.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class PerformanceCounterResponse
    {
        public string Path { get; set; }
        public double CookedValue { get; set; }
    }
}
