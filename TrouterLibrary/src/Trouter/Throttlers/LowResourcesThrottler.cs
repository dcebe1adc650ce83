/*
 * Decides whether the process has enough physical memory, managed heap headroom and CPU to take
 * more work, caching each verdict between measurements. Memory and CPU come from a container
 * utilization tracker when one is given, otherwise from the machine memory meter and the 20- and
 * 60-second CPU meters. Passing applyRecoveryResourceMargin scales each limit by
 * ResourceRecoveryMarginFactor, which with a factor below 1 demands extra headroom before
 * resources count as recovered.
 */
using System;
using System.Runtime.CompilerServices;
using Common.PerfCounters;
using Microsoft.R9.Extensions.Diagnostics;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Throttlers
{
    public class LowResourcesThrottler : IDisposable
    {
        private static readonly TimeSpan _resourceUtilizationSamplingWindow = TimeSpan.FromSeconds(60);

        private readonly ICpuMeter _cpu20sec;
        private readonly ICpuMeter _cpu60sec;
        private readonly IMemoryUsageMeter _memoryUsageMeter;
        private readonly ITrouterConfiguration _config;

        /// <summary>
        /// Cached verdicts and their check times; the times start at the minimum DateTime, so the
        /// first call of each check always measures, even for the CPU verdict that starts false.
        /// </summary>
        private DateTime _lastMemCheck;
        private bool _enoughMem;

        private DateTime _lastGcMemCheck;
        private DateTime _lastGc;
        private DateTime _lastCpuCheck;
        private bool _enoughGcMem;
        private bool _enoughCpu;

        private bool   _disposed;
        private readonly IResourceUtilizationTracker? _containerDataTracker;

        /// <summary>
        /// Builds the production 20- and 60-second CPU meters and the memory meter; the container
        /// tracker may be null, in which case those meters are used instead.
        /// </summary>
        public static LowResourcesThrottler Create(ITrouterConfiguration config, IResourceUtilizationTracker? containerDataTracker)
        {
            var cpu20sec = new CpuMeter(TimeSpan.FromSeconds(20), 20);
            var cpu60sec = new CpuMeter(TimeSpan.FromSeconds(60), 60);
            var memoryUsageMeter = new MemoryUsageMeter();
            return new LowResourcesThrottler(config, cpu20sec, cpu60sec, memoryUsageMeter, containerDataTracker);
        }

        public LowResourcesThrottler(ITrouterConfiguration config, ICpuMeter cpuMeter20Sec, ICpuMeter cpuMeter60Sec, IMemoryUsageMeter memoryUsageMeter, IResourceUtilizationTracker? containerDataTracker)
        {
            _config = config;
            _enoughMem = true;
            _enoughGcMem = true;
            _disposed = false;

            _cpu20sec = Throws.IfNull(cpuMeter20Sec);
            _cpu60sec = Throws.IfNull(cpuMeter60Sec);
            _memoryUsageMeter = Throws.IfNull(memoryUsageMeter);
            _containerDataTracker = containerDataTracker;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                _cpu20sec.Dispose();
                _cpu60sec.Dispose();
            }

            _disposed = true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsEnoughPhysicalMemory(bool applyRecoveryResourceMargin)
        {
            try
            {
                // Measures at most once per second; calls in between return the last verdict.
                if (DateTime.UtcNow - _lastMemCheck < TimeSpan.FromSeconds(1)) return _enoughMem;
                _lastMemCheck = DateTime.UtcNow;

                double minMemBytes = _config.MinPhysicalMemoryInMegaBytes * 1024L * 1024;
                // The recovery margin raises the bar, e.g. 512 MB with factor 0.8 needs 614.4 MB
                // available.
                if (applyRecoveryResourceMargin) minMemBytes *= 2 - _config.ResourceRecoveryMarginFactor;

                // With a tracker, available memory is the container's guaranteed memory minus what
                // it uses, e.g. 4096 MB guaranteed and 3584 MB used leaves 512 MB.
                double availMemBytes;
                if (_containerDataTracker != null)
                {
                    var utilization = _containerDataTracker.GetUtilization(_resourceUtilizationSamplingWindow);
                    availMemBytes = utilization.SystemResources.GuaranteedMemoryInBytes - utilization.MemoryUsedInBytes;
                }
                else
                {
                    availMemBytes = _memoryUsageMeter.AvailablePhysicalMemory();
                }

                _enoughMem = minMemBytes <= 0 || availMemBytes >= minMemBytes;

                return _enoughMem;
            }
            catch (Exception)
            {
                // A failure while measuring reports enough memory; the check time is already
                // updated, so calls later in that second return the older cached verdict.
                return true;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsEnoughGcTotalMemory(bool applyRecoveryResourceMargin)
        {
            try
            {
                if (DateTime.UtcNow - _lastGcMemCheck < TimeSpan.FromSeconds(1)) return _enoughGcMem;
                _lastGcMemCheck = DateTime.UtcNow;

                double maxGcMemBytes = _config.MaxGcTotalMemoryInMegaBytes * 1024L * 1024;
                // Unlike the physical check, the margin lowers this maximum, e.g. 2048 MB with
                // factor 0.8 allows 1638.4 MB.
                if (applyRecoveryResourceMargin) maxGcMemBytes *= _config.ResourceRecoveryMarginFactor;

                _enoughGcMem = (maxGcMemBytes <= 0 || _memoryUsageMeter.GCTotalMemory(false) < maxGcMemBytes);
                // Doing full GC is too costly so only actually do so once per minute.
                if (!_enoughGcMem && DateTime.UtcNow - _lastGc >= TimeSpan.FromMinutes(1))
                {
                    // Only when the cheap reading is over the limit is a full collection forced
                    // and the heap measured again, so garbage a collection would reclaim does not
                    // keep the verdict false.
                    _enoughGcMem = _memoryUsageMeter.GCTotalMemory(true) < maxGcMemBytes;
                    _lastGc = DateTime.UtcNow;
                }

                return _enoughGcMem;
            }
            catch (Exception)
            {
                return true;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsEnoughCpu(bool applyRecoveryResourceMargin)
        {
            // A limit of 0 or less, or of 100 or more, disables the CPU check.
            if (_config.MaxCpuPercentage <=  0 || _config.MaxCpuPercentage >= 100) return true;

            var now = DateTime.UtcNow;
            // While CPU is short, the verdict stays false without measuring again until
            // HealthProbeCoolDownPeriod has passed since the last check; when CPU was enough,
            // every call measures again.
            if (!_enoughCpu && now - _lastCpuCheck < _config.HealthProbeCoolDownPeriod) return false;

            // With the margin, e.g. MaxCpuPercentage 80 and factor 0.8 give a limit of 64, and the
            // burst threshold drops from 99 to 79.2.
            var maxCpu = applyRecoveryResourceMargin ? _config.MaxCpuPercentage  * _config.ResourceRecoveryMarginFactor: _config.MaxCpuPercentage;
            var cpuBurstMaxThreshold = applyRecoveryResourceMargin ? 99 * _config.ResourceRecoveryMarginFactor : 99;

            if (_containerDataTracker != null)
            {
                // With a tracker, only its CPU percentage over the sampling window is compared,
                // and burst protection does not apply.
                var cpuUtilizationPercent = _containerDataTracker.GetUtilization(_resourceUtilizationSamplingWindow).CpuUsedPercentage;
                _enoughCpu = cpuUtilizationPercent < maxCpu;
            }
            else
            {
                // Without a tracker, the 60-second meter is compared to the limit; with
                // CpuBurstProtection on, a 20-second reading at or above the burst threshold also
                // reports CPU as short.
                if (_cpu60sec.Value >= maxCpu)
                {
                    _enoughCpu = false;
                }
                else if(_config.CpuBurstProtection && _cpu20sec.Value >= cpuBurstMaxThreshold)
                {
                    _enoughCpu = false;
                }
                else
                {
                    _enoughCpu = true;
                }
            }
            _lastCpuCheck = now;
            return _enoughCpu;
        }
    }
}
