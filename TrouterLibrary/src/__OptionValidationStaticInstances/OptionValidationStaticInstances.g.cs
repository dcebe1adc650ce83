namespace __OptionValidationStaticInstances
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    internal static class __Attributes
    {
        internal static readonly global::Microsoft.R9.Extensions.Data.Validation.TimeSpanAttribute A1 = new global::Microsoft.R9.Extensions.Data.Validation.TimeSpanAttribute(1000) { Exclusive = true };
    }
}
