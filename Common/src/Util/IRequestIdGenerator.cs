/*
 * Creates ForwarderRequestId values and exposes this node's NodeId.
 */
using Common.Model;

namespace Common.Util
{
    public interface IRequestIdGenerator
    {
        ForwarderRequestId GenerateId();
        int NodeId { get; }
    }
}
