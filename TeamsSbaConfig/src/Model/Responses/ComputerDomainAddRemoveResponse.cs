/*
 * Pairs a computer name with a HasSucceeded flag, and the flag defaults to false when unset.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class ComputerDomainAddRemoveResponse
    {
        /// <summary>
        /// unconditioned computer name
        /// </summary>
        public string ComputerName { get; set; }
        public bool HasSucceeded { get; set; }
    }
}
