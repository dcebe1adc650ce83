/*
 * Describes a client's identity: Skype MRI, optional tenant, common name and the CAE enforcement
 * flag, read by ClientIdentityExtensions.
 */
using TrouterLibrary.Interfaces;
using Microsoft.IC3.ServiceShared.IdentityTypes.Aad;
using Microsoft.IC3.ServiceShared.IdentityTypes.Mri.User;

namespace TrouterLibrary.Interfaces
{
    public interface IClientIdentity
    {
        ISkypeIdMri SkypeIdMri { get; }
        TenantId? TenantId { get; }
        string ClientCommonName { get; }
        bool EnforceCae { get; }
    }
}
