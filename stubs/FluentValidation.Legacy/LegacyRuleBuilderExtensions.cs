// Stand-in for FluentValidation 7's SetCollectionValidator and WithMessage(format, arguments), handed on to the
// served FluentValidation's ForEach and WithMessage(Func).

using System;
using System.Collections.Generic;
using System.Linq;

namespace FluentValidation
{
    public static class LegacyRuleBuilderExtensions
    {
        /// <summary>Runs the validator on each item of the collection; failures are named Property[index].</summary>
        public static IRuleBuilderOptions<T, IEnumerable<TElement>> SetCollectionValidator<T, TElement>(this IRuleBuilder<T, IEnumerable<TElement>> ruleBuilder, IValidator<TElement> validator)
        {
            return ruleBuilder.ForEach(item => item.SetValidator(validator));
        }

        /// <summary>The message is the format with {0}, {1}... replaced by what the functions give for the validated object.</summary>
        public static IRuleBuilderOptions<T, TProperty> WithMessage<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, string errorMessage, params Func<T, object>[] funcs)
        {
            return rule.WithMessage(instance => string.Format(errorMessage, funcs.Select(func => func(instance)).ToArray()));
        }
    }
}
