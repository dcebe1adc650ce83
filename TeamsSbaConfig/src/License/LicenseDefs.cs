/*
 * Holds one shared, writable integer setting that starts at 120.
 */
namespace TeamsSbaConfig.License
{
    class LicenseDefs
    {
        public static int LicenseEnforeCheckInvSec = 120;
    }
} 
