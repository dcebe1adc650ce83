// Stand-in for Microsoft.Skype.ECS.Client.EnvironmentType: the environment whose configuration service a client reads.
namespace Microsoft.Skype.ECS.Client
{
    /// <summary>The environments named by the EcsEnvironment setting (parsed without case).</summary>
    public enum EnvironmentType
    {
        Dev,
        Test,
        Integration,
        Dogfood,
        Canary,
        Production,
    }
}
