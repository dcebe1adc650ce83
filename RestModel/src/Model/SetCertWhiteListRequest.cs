/*
 * Carries CertList, a list of certificate strings that stays null unless set.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
    public class SetCertWhiteListRequest
    {
        public List<string> CertList { get; set; }
    }
}
