/*
 * Gives access to a LoggingContext; TryGet follows the Try pattern, with an out value and a bool.
 */
namespace Common.Logging
{
    public interface IAsyncLoggingContext
    {
        void Init();
        LoggingContext Get();
        bool TryGet(out LoggingContext loggingContext);
    }
}
