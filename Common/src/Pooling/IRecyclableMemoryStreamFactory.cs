/*
 * Hands out MemoryStreams, either with no size given or with a requested capacity.
 */
using System.IO;



namespace Common.Pooling
{
    public interface IRecyclableMemoryStreamFactory
    {
        MemoryStream GetStream();
        MemoryStream GetStream(int capacityNeeded);
    }
}
