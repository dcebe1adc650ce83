namespace TeamsSbaConfig.Model.Responses
{
    /// <summary>
    /// The single value the script wrote, of exactly type T.
    /// </summary>
    public class ScriptResponsePrimitiveOrString<T> : ScriptResponseBase
    {
        public T Result { get; set; }
    }

    /// <summary>
    /// The output objects as name/value dictionaries, and the path of the .html report the script
    /// wrote.
    /// </summary>
    public class ScriptResponseWithReport : ScriptResponseProperties, IHasReport
    {
        public string Report { get; set; }
    }

    public class ScriptResponseNoResultWithReport : ScriptResponseNoResult, IHasReport
    {
        public string Report { get; set; }
    }

    public class ScriptSingleResponseWithReport<T> : ScriptSingleResponse<T>, IHasReport
    {
        public string Report { get; set; }
    }

    public class ScriptMultiResponseWithReport<T> : ScriptMultiResponse<T>, IHasReport
    {
        public string Report { get; set; }
    }
}
