/*
 * Categories for classifying an unexpected response; the members carry no numbers, so they count
 * up from zero.
 */
namespace Common.DataStructures
{
    public enum UnexpectedResponseType
    {
        OtherNode,
        MessageStore,
        Normal,
        Duplicate,
        TrouterResponse
    }
}
