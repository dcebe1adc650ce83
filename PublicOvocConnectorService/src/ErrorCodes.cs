namespace PublicOvocConnectorService
{
    /// <summary>
    /// Result codes of the service's operations; Success is 0.
    /// </summary>
    public static class ErrorCodes
    {
        public const int Success = 0;
        public const int ActionFailed = 1;
    }
}
