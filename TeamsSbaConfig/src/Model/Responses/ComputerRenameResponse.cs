/*
 * Holds a HasSucceeded flag with the new and old computer names as plain strings.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class ComputerRenameResponse
    {
        public bool HasSucceeded { get; set; }
        public string NewComputerName { get; set; }
        public string OldComputerName { get; set; }
    }
}
