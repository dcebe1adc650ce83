// Stand-in for Microsoft.R9.Extensions.Options.Validation (R9): options registered with their validator
// ([OptionsValidator] is Microsoft.Extensions.Options' own, whose source generator writes the validator).
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Microsoft.R9.Extensions.Options.Validation
{
    public static class ValidatedOptionsServiceCollectionExtensions
    {
        /// <summary>Registers the options and their validator, which runs when the options are first read.</summary>
        public static OptionsBuilder<TOptions> AddValidatedOptions<TOptions, TValidator>(this IServiceCollection services)
            where TOptions : class
            where TValidator : class, IValidateOptions<TOptions>
        {
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<TOptions>, TValidator>());
            return services.AddOptions<TOptions>();
        }
    }
}
