/*
 * Contract for parts that the application can name, start and stop.
 */
namespace MainAgent
{
    interface IAppComponent
    {
        string Name { get; }
        void Start();
        void Stop();
    }
}
