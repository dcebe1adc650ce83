namespace TeamsSbaConfig.Model.Responses
{
    /// <summary>
    /// Time zone fields plus the current local time as text.
    /// </summary>
    public class LocalDateTimeTzResponse: TimezoneInfoResponse
    {
        /// <summary>
        /// The time expressed in local time zone (yyyy-mm-dd-hh-mm-ss) 
        /// </summary>
        public string LocalDateTime { get; set; }
    }
}
