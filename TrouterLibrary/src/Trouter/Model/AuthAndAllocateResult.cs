/*
 * Carries the outcome of an authenticate-and-allocate step: either an allocation with status OK,
 * or a non-OK status with no allocation. Each constructor enforces one of the two shapes, so
 * IsValid and StatusCode == OK always agree.
 */
using System.Net;
using Microsoft.R9.Extensions.Diagnostics;

namespace TrouterLibrary.Trouter.Model
{
    public class AuthAndAllocateResult
    {
        public AuthAndAllocateResult(AuthAllocation allocation)
        {
            StatusCode = HttpStatusCode.OK;
            AuthAllocation = Throws.IfNull(allocation, nameof(allocation));
        }

        /// <summary>
        /// Passing OK here throws, since an OK status must come with an allocation.
        /// </summary>
        public AuthAndAllocateResult(HttpStatusCode errorCode)
        {
            if (errorCode == HttpStatusCode.OK)
            {
                Throws.ArgumentException(nameof(errorCode), "errorCode must not be OK");
            }

            StatusCode = errorCode;
            AuthAllocation = null;
        }

        public HttpStatusCode StatusCode { get; }

        public AuthAllocation? AuthAllocation { get; }

        public bool IsValid => AuthAllocation != null;
    }
}
