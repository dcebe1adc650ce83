/*
 * Provides an AddHttpsRedirection extension on IServiceCollection that returns the same
 * collection, so registration calls can chain.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Net;

namespace Common.Owin
{
    public static class ServiceCollectionSecureConnectionExtensions
    {
        public static IServiceCollection AddHttpsRedirection(this IServiceCollection services, HttpStatusCode statusCode)
        {
            return services;
        }
    }
}
