/*
 * Plain holder for three strings, ProductVer, ProductType and SerialNum, with no behavior of its
 * own.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class AdminInfoResponse
    {
        public string ProductVer { get; set; }
        public string ProductType { get; set; }
        public string SerialNum { get; set; }
    }
}
