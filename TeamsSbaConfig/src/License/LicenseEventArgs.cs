/*
 * Event data for a license change: whether a license is held, and its expiration date, both set
 * once in the constructor.
 */
using System;

namespace TeamsSbaConfig.License
{
    class LicenseEventArgs : EventArgs
    {
        public bool HasLicense { get; private set;  }
        public DateTime ExpirationDate { get; private set; }

        public LicenseEventArgs(bool bHasLicense, DateTime expirationDate)
        {
            HasLicense = bHasLicense;
            ExpirationDate = expirationDate;
        }
    }
}
