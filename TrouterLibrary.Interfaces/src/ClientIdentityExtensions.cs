/*
 * Extension helpers that read a display name and a tenant string from a client identity.
 */
using TrouterLibrary.Interfaces;
using Microsoft.IC3.ServiceShared.IdentityTypes.Aad;
using Microsoft.IC3.ServiceShared.IdentityTypes.Mri;
using Microsoft.IC3.ServiceShared.IdentityTypes.Mri.User;

namespace TrouterLibrary.Interfaces
{
    public static class ClientIdentityExtensions
    {
        public static string GetUsername(this IClientIdentity identity)
        {
            // Uses the raw Skype id when present; if SkypeIdMri or its raw value is null, falls
            // back to ClientCommonName.
            return identity.SkypeIdMri?.SkypeId.RawValue ?? identity.ClientCommonName;
        }

        public static string GetTenantId(this IClientIdentity identity)
        {
            // Returns null when the identity has no tenant id.
            return identity.TenantId?.ToString();
        }
    }
}
