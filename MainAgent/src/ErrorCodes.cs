namespace MainAgent
{
    /// <summary>
    /// Result codes of the agent's operations. They travel as the HResult of ExternalException
    /// (see RestApiAccess) and as "errcode" in error responses, so each value stays distinct and
    /// Success is 0.
    /// </summary>
    public static class ErrorCodes
    {
        public const int Success = 0;
        public const int ActionFailed = 1;
        public const int DBFailure = 2;
        public const int EmptyData = 3;
        public const int ExceedSizeLimit = 4;
        public const int InvalidFormat = 5;
        public const int NoContent = 6;
        public const int NotFound = 7;
        public const int SaveConfigFailed = 8;
    }
}
