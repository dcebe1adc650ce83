/*
 * Carries a single flag to turn an alarm on or off.
 */
namespace RestModel.Model
{
    public class OnOffAlarm
    {
        public bool TurnOn { get; set; }
    }
}
