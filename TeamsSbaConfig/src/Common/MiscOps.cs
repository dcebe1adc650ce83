namespace TeamsSbaConfig.Common
{
    /// <summary>
    /// Small operations shared by the native helpers.
    /// </summary>
    internal static class MiscOps
    {
    }
}
