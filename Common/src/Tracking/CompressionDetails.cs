/*
 * Holds the sizes before and after compression as nullable values, which stay null unless given.
 */
#nullable enable

namespace Common.Tracking
{
    public class CompressionDetails
    {
        public int? SizeBefore { get; set; }
        public int? SizeAfter { get; set; }

        /// <summary>
        /// Both arguments default to null, so a call with no arguments records no sizes.
        /// </summary>
        public CompressionDetails(int? before = null, int? after = null)
        {
            this.SizeBefore = before;
            this.SizeAfter = after;
        }
    }
}
