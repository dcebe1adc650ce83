/*
 * Wraps a single SbaSystemType value in a response object.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class SbaSystemTypeResponse
    {
        public SbaSystemType SbaSystemType { get; set; }
    }
}
