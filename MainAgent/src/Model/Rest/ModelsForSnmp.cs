/*
 * SNMP privacy and authentication protocol choices. Privacy skips 2, so AES_128 is 3.
 */
namespace MainAgent.Model.Rest
{
    public enum PrivateProtocolType
    {
        None = 0,
        DES = 1,
        AES_128 = 3
    }

    public enum AuthenticationProtocolType
    {
        None = 0,
        MD5,
        SHA_1
    }
}
