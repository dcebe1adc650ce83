/*
 * Holds ConfigItem entries in a list that the constructor creates empty, so callers can add to it
 * without a null check.
 */
using System.Collections.Generic;

namespace RestModel.Response
{
    public class GetConfigResponse
    {
        public List<ConfigItem> ConfigItems { get; set; }

        public GetConfigResponse()
        {
            ConfigItems = new List<ConfigItem>();
        }
    }
}
