using Microsoft.R9.Extensions.CodeAnnotations;
using TrouterLibrary.Interfaces;

namespace Common.MessageStore
{
    [InvariantToStringExtensions(typeof(Priority))]
    public static partial class PriorityExtensions { }

    [InvariantToStringExtensions(typeof(Status))]
    public static partial class StatusExtensions { }

    [InvariantToStringExtensions(typeof(MessageState))]
    public static partial class MessageStateExtensions { }
}
