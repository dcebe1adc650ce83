/*
 * Outcome of a license operation: failed, succeeded, or partly succeeded.
 */
using RestModel.Model;
using System.Net.Http;
using System.Net.Http.Headers;

namespace MainAgent.LicenseManager
{
    public enum LicenseStatus
    {
        Fail = 0,
        Success = 1,
        Partial = 2
    }
}
