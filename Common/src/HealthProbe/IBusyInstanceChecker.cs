/*
 * Reports whether this instance counts as busy; implementations must be disposed.
 */
using System;

namespace Common.HealthProbe
{
    public interface IBusyInstanceChecker : IDisposable
    {
        bool IsBusyInstance();
    }
}
