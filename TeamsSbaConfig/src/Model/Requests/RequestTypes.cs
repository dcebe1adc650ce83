/*
 * Request-side types: community permission levels as distinct power-of-two values, hash algorithm
 * choices numbered from SHA256 upward, and a contract for an auto-assign flag.
 */
namespace TeamsSbaConfig.Model.Requests
{
    public enum CommunityPermissions
    {
        None = 1,
        Notify = 2,
        ReadOnly = 4,
        ReadWrite = 8,
        ReadCreate = 16
    }

    public enum EHashAlgorithmTypes
    {
        SHA256 = 0,
        SHA384 = 1,
        SHA512 = 2,
        SHA1 = 3,
        MD5 = 4,
        MD4 = 5,
        MD2 = 6
    }

    internal interface IHasAutoAssign
    {
        bool AutoAssign { get; set; }
    }
}
