/*
 * Reports one batch: the Redis name, the time taken in milliseconds, the result and the batch
 * size.
 */
namespace Common.RoutingTable
{
    public delegate void SendBatchTelemetry(string redisName, long durationInMs, string result, int batchSize);
}
