/*
 * Maps a user's Skype ID and client platform to a product-context label by parsing the ID as an
 * "8:" MRI and classifying its network type.
 */
namespace TrouterLibrary.Trouter.UserActivity
{
    using Microsoft.IC3.ServiceShared.IdentityTypes;
    using Microsoft.IC3.ServiceShared.IdentityTypes.Mri;
    using Microsoft.IC3.ServiceShared.IdentityTypes.Mri.User;
    using Microsoft.R9.Extensions.Diagnostics;
    using TrouterLibrary.Interfaces;

    public class ProductContextResolver
    {
        public const string TEAMS = "TEAMS";
        public const string TFL = "TFL";
        public const string SFL = "SFL";
        public const string ACS = "ACS";
        public const string UNKNOWN = "unknown";

        private readonly ITrouterConfiguration _configuration;

        public ProductContextResolver(ITrouterConfiguration configuration)
        {
            // Required up front because the Ems case reads the configured platform set.
            _configuration = Throws.IfNull(configuration, nameof(configuration));
        }

        public string ResolveForUserAndPlatform(string skypeId, string platform)
        {
            Throws.IfNull(skypeId, nameof(skypeId));
            // A parse failure, or a network type with no case below, falls through to UNKNOWN.
            if (MriParser.TryParse<ISkypeIdMri>("8:" + skypeId, out var mri) &&
                mri.TryClassify(out var type))
            {
                switch (type)
                {
                    case MriNetworkType.Skype:
                        return TEAMS;
                    case MriNetworkType.Ems:
                        // Ems users count as TFL only on platforms listed in the configured Teams
                        // platform set; any other platform gives SFL.
                        if (!_configuration.TeamsPlatformsSet.Contains(platform))
                        {
                            return SFL;
                        }
                        return TFL;
                    case MriNetworkType.Acs:
                        return ACS;
                }
            }
            return UNKNOWN;
        }
    }
}
