namespace Common.Util
{
    using TrouterLibrary.Interfaces;
    using Common.Config;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Base class for Health probes.
    /// </summary>
    public abstract class BaseHealthProbe : IHealthProbe
    {
        /// <summary>
        /// Gets the logger.
        /// </summary>
        protected ILogger Logger { get; }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        protected ICommonConfiguration Config { get; }

        /// <summary>
        /// Gets the environment information.
        /// </summary>
        protected IEnvironmentInfo EnvironmentInfo { get; }
        
        /// <summary>
        /// The previous health state.
        /// </summary>
        private HealthState _prevHealthState = HealthState.CreateHealthyState();

        /// <summary>
        /// The program status.
        /// </summary>
        private readonly IProgramStatus _programStatus;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseHealthProbe"/> class.
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="config">The configuration.</param>
        /// <param name="programStatus">The program status.</param>
        /// <param name="environmentInfo">The environment information.</param>
        protected BaseHealthProbe(ILoggerFactory loggerFactory, ICommonConfiguration config, IProgramStatus programStatus, IEnvironmentInfo environmentInfo)
        {
            // The category name is fixed, so subclasses log under "BaseHealthProbe" rather than
            // their own type name.
            this.Logger = loggerFactory.CreateLogger("BaseHealthProbe");

            this.Config = config;
            this._programStatus = programStatus;
            this.EnvironmentInfo = environmentInfo;
        }
        
        /// <summary>
        /// React on health status change.
        /// </summary>
        /// <param name="newState">The new state.</param>
        protected abstract void ReactOnStateChange(HealthState newState);

        /// <summary>
        /// Updates the health status.
        /// </summary>
        /// <param name="newState">The new state.</param>
        /// <param name="applyRecoveryResourceMargin">if set to <c>true</c>, also applies the configuration-based RecoveryResourceMargin to the new state.</param>
        protected abstract void UpdateHealthState(HealthState newState, bool applyRecoveryResourceMargin);

        /// <summary>
        /// Determines whether this instance is ready to answer SLB probe GET requests i.e. send back 200 / 503.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is ready to answer SLB probe GET requests; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsReadyForSlbProbe()
        {
            // By default this is the same as IsReadyForNewConnection.
            return this.IsReadyForNewConnection();
        }
        
        /// <summary>
        /// Determines whether this instance is ready for new connection.
        /// </summary>
        /// <returns>True if instance is ready for new connection.</returns>
        public bool IsReadyForNewConnection()
        {
            return this.GetHealthState().Status == HealthStatus.Online;
        }

        /// <summary>
        /// Gets the health state.
        /// </summary>
        /// <returns>Health status.</returns>
        public HealthState GetHealthState()
        {
            // With probing disabled the instance always reports healthy, and neither
            // UpdateHealthState nor ReactOnStateChange is called.
            if (!Config.HealthProbeEnabled)
            {
                return HealthState.CreateHealthyState();
            }

            // A stopping process reports Offline without calling UpdateHealthState, and this state
            // is not stored in _prevHealthState.
            if (_programStatus.IsNotRunningOrStopping())
            {
                return new HealthState(HealthStatus.Offline, "NotRunningOrStopping");
            }

            HealthState newState = HealthState.CreateHealthyState();
            // The recovery margin applies only while the last recorded state was unhealthy, so a
            // recovering instance has to clear a higher bar than one already Online.
            bool applyRecoveryResourceMargin = _prevHealthState.Status == HealthStatus.Offline || _prevHealthState.Status == HealthStatus.NotEnoughResources;
            UpdateHealthState(newState, applyRecoveryResourceMargin);
            // Only a change of Status counts; a new state with the same Status but a different
            // reason is neither logged nor stored.
            if (_prevHealthState.Status != newState.Status)
            {
                Logger.LogWarning("HealthStatus changed from {_prevHealthState} to {newState}", _prevHealthState.ToString(), newState.ToString());
                // ReactOnStateChange runs before _prevHealthState is replaced, so while it runs
                // the previous state is still the stored one.
                ReactOnStateChange(newState);
                _prevHealthState = newState;
            }

            return newState;
        }
    }
}
