/*
 * Holds fixed agent and client name strings and turns the configured environment text into an
 * EnvironmentType value.
 */
using Microsoft.Skype.ECS.Client;
using System;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary
{
    public static class EcsClientConstants
    {
        public const string AgentName = "TrouterService";
        public const string ClientName = "AzureService";

        public static EnvironmentType ParseEnvironmentType(ITrouterConfiguration configuration)
        {
            // Case is ignored; a null or unmatched value throws.
            return (EnvironmentType)Enum.Parse(typeof(EnvironmentType), configuration.EcsEnvironment, ignoreCase: true);
        }
    }
}
