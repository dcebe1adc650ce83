/*
 * Holds a time zone ID and display name, and LocalDateTimeTzResponse extends it with a local time
 * string.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class TimezoneInfoResponse
    {
        public string TimeZoneId { get; set; }
        public string TimeZoneDisplayName { get; set; }
    }
}
