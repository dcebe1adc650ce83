using Microsoft.Extensions.Options;
using Microsoft.R9.Extensions.Options.Validation;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks
{
    [OptionsValidator]
    public sealed partial class TrouterInstancesCheckerOptionsValidator : IValidateOptions<TrouterInstancesCheckerOptions>
    {
    }
}
