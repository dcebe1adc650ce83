/*
 * Holds a string array in the public field CaArray, which stays null until assigned.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class CertificateAuthoritiesResponse
    {
        public String[] CaArray;
    }
}
