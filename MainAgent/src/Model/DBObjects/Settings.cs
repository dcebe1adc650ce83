using System.ComponentModel.DataAnnotations;

namespace MainAgent.Model.DBObjects
{
    /// <summary>
    /// A row of the Settings table: one named value, grouped by type.
    /// </summary>
    public class Settings
    {
        [Key]
        public string name { get; set; }
        public string value { get; set; }
        public SettingType type { get; set; }
    }
}
