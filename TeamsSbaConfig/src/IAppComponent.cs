/*
 * Contract for a named application part that can be started and stopped.
 */
namespace TeamsSbaConfig
{
    internal interface IAppComponent
    {
        string Name { get; }

        void Start();

        void Stop();
    }
}
