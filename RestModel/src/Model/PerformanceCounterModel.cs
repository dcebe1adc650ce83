namespace RestModel.Model
{
    /// <summary>
    /// Threshold and SampleValue are floats, so comparisons between them lose precision beyond
    /// about seven digits.
    /// </summary>
    public class PerformanceCounterModel
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public string CounterName { get; set; }
        public float Threshold { get; set; }
        /// <summary>
        /// AlertWhen is free text; its allowed values depend on the code that reads it.
        /// </summary>
        public string AlertWhen { get; set; }
        public ESeverityType Severity { get; set; }
        public string Type { get; set; }
        public float SampleValue { get; set; }
        public string Desc { get; set; }
    }
}
