using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dependencies;

namespace TeamsSbaConfig.WebServer
{
    /// <summary>
    /// Builds each controller with the shared objects its constructor asks for (the PowerShell host
    /// settings, the authenticated users, the started processes); Web API's own services keep their
    /// defaults.
    /// </summary>
    internal class ControllerDependencyResolver : IDependencyResolver
    {
        private readonly object[] _shared;

        public ControllerDependencyResolver(params object[] shared)
        {
            _shared = shared;
        }

        public object GetService(Type serviceType)
        {
            if (!typeof(ApiController).IsAssignableFrom(serviceType) || serviceType.IsAbstract)
            {
                return null;
            }
            foreach (ConstructorInfo constructor in serviceType.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                object[] arguments = constructor.GetParameters()
                    .Select(p => _shared.FirstOrDefault(shared => p.ParameterType.IsInstanceOfType(shared)))
                    .ToArray();
                if (arguments.All(argument => argument != null))
                {
                    return constructor.Invoke(arguments);
                }
            }
            throw new InvalidOperationException($"No constructor of '{serviceType.Name}' takes the shared objects");
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return Enumerable.Empty<object>();
        }

        public IDependencyScope BeginScope()
        {
            return this;
        }

        public void Dispose()
        {
        }
    }
}
