/*
 * Returns a list of ServiceItem entries, left null until assigned.
 */
using System.Collections.Generic;
using RestModel.Model;

namespace RestModel.Response
{
    public class ServicesResponse
    {
        public List<ServiceItem> Services { get; set; }
    }
}
