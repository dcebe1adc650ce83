using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FluentValidation;

namespace TeamsSbaConfig.WebServer.Validation
{
    /// <summary>
    /// The FluentValidation validators of an assembly: a request model is validated by the
    /// validator of its type, else of its nearest base type that has one.
    /// </summary>
    internal class AssemblyValidatorFactory : ValidatorFactoryBase
    {
        private readonly Dictionary<Type, Type> _validatorTypes;

        public AssemblyValidatorFactory(Assembly assembly)
        {
            _validatorTypes = AssemblyScanner.FindValidatorsInAssembly(assembly)
                .ToDictionary(result => result.InterfaceType.GetGenericArguments()[0], result => result.ValidatorType);
        }

        public override IValidator CreateInstance(Type validatorType)
        {
            for (Type model = validatorType.GetGenericArguments()[0]; model != null && model != typeof(object); model = model.BaseType)
            {
                Type type;
                if (_validatorTypes.TryGetValue(model, out type))
                {
                    return (IValidator)Activator.CreateInstance(type);
                }
            }
            return null;
        }
    }
}
