using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common.Pooling;
using Microsoft.Extensions.Options;
using Microsoft.Owin;

namespace Trouter.Tests
{
    /// <summary>
    /// An implementation of any interface whose members (properties and methods alike) answer the
    /// value given for their name, else the default of their type.
    /// </summary>
    public class Fake<T> : DispatchProxy
        where T : class
    {
        private IDictionary<string, object> _values;

        public static T With(IDictionary<string, object> values = null)
        {
            T fake = Create<T, Fake<T>>();
            ((Fake<T>)(object)fake)._values = values ?? new Dictionary<string, object>();
            return fake;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name.StartsWith("get_", StringComparison.Ordinal) ? method.Name.Substring(4) : method.Name;
            if (_values.TryGetValue(name, out object value))
            {
                return value;
            }
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    public sealed class Options<T> : IOptionsMonitor<T>
    {
        public Options(T value) => CurrentValue = value;

        public T CurrentValue { get; }

        public T Get(string name) => CurrentValue;

        public IDisposable OnChange(Action<T, string> listener) => null;
    }

    public sealed class MemoryStreamFactory : IRecyclableMemoryStreamFactory
    {
        public MemoryStream GetStream() => new MemoryStream();

        public MemoryStream GetStream(int capacityNeeded) => new MemoryStream(capacityNeeded);
    }

    public static class OwinRequests
    {
        /// <summary>An in-memory OWIN request whose response body can be read back.</summary>
        public static IOwinContext Request(string method, string path, CancellationToken callCancelled = default)
        {
            var context = new OwinContext();
            context.Environment["owin.RequestMethod"] = method;
            context.Environment["owin.RequestPath"] = path;
            context.Environment["owin.RequestQueryString"] = string.Empty;
            context.Environment["owin.RequestScheme"] = "https";
            context.Environment["owin.RequestProtocol"] = "HTTP/1.1";
            context.Environment["owin.ResponseBody"] = new MemoryStream();
            context.Environment["owin.CallCancelled"] = callCancelled;
            return context;
        }

        public static string Body(IOwinContext context) => System.Text.Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());
    }

    public static class Wait
    {
        /// <summary>Polls until the condition holds; fails the test after five seconds.</summary>
        public static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
            {
                await Task.Delay(10);
            }
            Xunit.Assert.True(condition(), "condition not met in time");
        }
    }
}
