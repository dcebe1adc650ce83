// Stand-in for FluentValidation.WebApi: a Web API model validator provider that runs the FluentValidation
// validator its factory gives for a model's type; each failure becomes a model state error of the property.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Metadata;
using System.Web.Http.Validation;

namespace FluentValidation.WebApi
{
    public class FluentValidationModelValidatorProvider : ModelValidatorProvider
    {
        /// <summary>Finds the validator of a model type (null when the type has none); no validation without one.</summary>
        public IValidatorFactory ValidatorFactory { get; set; }

        /// <summary>Adds the provider to the configuration's model validator providers.</summary>
        public static void Configure(HttpConfiguration configuration, Action<FluentValidationModelValidatorProvider> configurationExpression = null)
        {
            var provider = new FluentValidationModelValidatorProvider();
            configurationExpression?.Invoke(provider);
            configuration.Services.Add(typeof(ModelValidatorProvider), provider);
        }

        public override IEnumerable<ModelValidator> GetValidators(ModelMetadata metadata, IEnumerable<ModelValidatorProvider> validatorProviders)
        {
            IValidator validator = ValidatorFactory?.GetValidator(metadata.ModelType);
            if (validator != null)
            {
                yield return new FluentValidationModelValidator(validatorProviders, validator);
            }
        }

        private class FluentValidationModelValidator : ModelValidator
        {
            private readonly IValidator _validator;

            public FluentValidationModelValidator(IEnumerable<ModelValidatorProvider> validatorProviders, IValidator validator)
                : base(validatorProviders)
            {
                _validator = validator;
            }

            public override IEnumerable<ModelValidationResult> Validate(ModelMetadata metadata, object container)
            {
                if (metadata.Model == null)
                {
                    return Enumerable.Empty<ModelValidationResult>();
                }
                return _validator.Validate(new ValidationContext<object>(metadata.Model)).Errors
                    .Select(failure => new ModelValidationResult { MemberName = failure.PropertyName, Message = failure.ErrorMessage })
                    .ToList();
            }
        }
    }
}
