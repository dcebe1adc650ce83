// Stand-in for System.Security.Principal.SecurityIdentifier as EventRecord.UserId returns it: the
// framework type throws PlatformNotSupportedException on Linux, even when compared with null.

namespace System.Security.Principal
{
    public sealed class SecurityIdentifier
    {
        public SecurityIdentifier(string sddlForm)
        {
            Value = sddlForm;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }
}
