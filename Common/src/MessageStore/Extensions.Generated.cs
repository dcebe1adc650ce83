namespace Common.MessageStore
{
    // ToInvariantString of the message store enums, as the InvariantToStringExtensions generator
    // makes it: the member name for a named value, else the number.
    public static partial class PriorityExtensions
    {
        public static string ToInvariantString(this Priority value) => value.ToString();
    }

    public static partial class StatusExtensions
    {
        public static string ToInvariantString(this Status value) => value.ToString();
    }

    public static partial class MessageStateExtensions
    {
        public static string ToInvariantString(this MessageState value) => value.ToString();
    }
}
