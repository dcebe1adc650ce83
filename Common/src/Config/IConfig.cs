/*
 * Settings the service reads: listening ports, the HTTP connection limit, telemetry upload, Redis
 * timeouts, eight MStore Redis connection strings with queue defaults and retry policies, and a
 * thread pool minimum. Properties that have setters can be changed by any code holding this
 * interface; the rest are read-only here.
 */
using System;
using System.Collections.Generic;
using TrouterLibrary.Interfaces;

namespace Common.Config
{
    /// <summary>
    /// Extends ICommonConfiguration from TrouterLibrary, so implementations also carry its members.
    /// </summary>
    public interface IConfig : ICommonConfiguration
    {
        int Port { get; }
        int PortMtls { get; }
        bool Microsoft_WindowsAzure_Deployment_IsInVNET { get; }
        string Microsoft_WindowsAzure_Deployment_DeploymentName { get; }
        int HttpConnectionLimit { get; }

        /// <summary>
        /// These telemetry settings have setters, so their values can change after they are first
        /// read.
        /// </summary>
        bool BigDataEnabled { get; set; }
        string AriaTenantToken { get; set; }
        string AriaCollectorUrl { get; set; }
        string AriaEventFilter { get; set;  }

        bool LogUnobservedExceptions { get; }

        // redis'es
        TimeSpan RedisOperationTimeout { get; set; }
        TimeSpan RedisRetryDelay { get; set; }

        bool BypassBatchProcessor { get; set; }

        /// <summary>
        /// There are exactly eight fixed connection strings, numbered 0 to 7; a ninth would need a
        /// new property.
        /// </summary>
        string MStoreRedisConnectionString0 { get; }
        string MStoreRedisConnectionString1 { get; }
        string MStoreRedisConnectionString2 { get; }
        string MStoreRedisConnectionString3 { get; }
        string MStoreRedisConnectionString4 { get; }
        string MStoreRedisConnectionString5 { get; }
        string MStoreRedisConnectionString6 { get; }
        string MStoreRedisConnectionString7 { get; }
        int MStoreDefaultQueueMaxNumberOfPendingMessages { get; }
        TimeSpan MStoreDefaultQueueMessageTTL { get; }

        /// <summary>
        /// Takes a flow tag and answers with a bool; the set of supported tags comes from the
        /// implementation.
        /// </summary>
        bool IsFlowTagSupported(string flowTag);
        Dictionary<string, QueueConfiguration> GetMStoreQueueConfigurations();   
        TimeSpan MStoreSequenceNumberTTL { get; }
        TimeSpan MStoreMessageDroppedIndicatorTTL { get; }

        // MessageStore related
        string MStoreRetryPolicyStoreInternalError { get; }
        string MStoreRetryPolicyStoreModified { get; }
        string MStoreRetryPolicyStoreStorageBackendError { get; }
        string MStoreRetryPolicyStoreFull { get; }

        /// <summary>
        /// A switch and a read batch size for making room when the store reports Full.
        /// </summary>
        bool MStoreMakeRoomOnStoreFull { get; }
        int MStoreMakeRoomReadBatchSize { get; }

        /// <summary>
        /// The throttling switch and its duration are settable, unlike the other MakeRoom settings.
        /// </summary>
        bool MStoreMakeRoomThrottlingEnabled { get; set; }
        TimeSpan MStoreMakeRoomThrottlingDuration { get; set; }

        int MStoreMaxMetadataReadBatchSize { get; }

        bool EventLoggingToAriaEnabled { get; } 

        // Threadpool
        int? ThreadPoolMinWorkerThreads { get; set; }
    }
}
