/*
 * Describes one Windows performance counter category and holds the live counter objects that write
 * to it. Setup is ordered: DefineCategory, DefineInstance and DefineCounter record the
 * description; ConfigureCategory installs or rebuilds the category on the machine to match it;
 * CreateCounters then opens a writable counter per definition. After that, the Increment,
 * Decrement, Set and Adjust methods find counters by name and silently do nothing for names never
 * created. ConfigureCategory and CreateCounters both only log a warning and return until a
 * category name and a type other than Unknown have been defined.
 */
using System.Diagnostics;

namespace Common.PerfCounters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Microsoft.Extensions.Logging;
    using Microsoft.R9.Extensions.Diagnostics;

    /// <summary>
    /// Definition of an example multi instance performance counter category and its counters and logic to create/update it if necessary. 
    /// </summary>
    public class PerfCounterGroup
    {
        /// <summary>
        /// default logger
        /// </summary>
        protected readonly ILogger _logger;

        /// <summary> 
        /// category name for counters
        /// </summary>
        private string _categoryName;

        /// <summary>
        /// category help string for counters
        /// </summary>
        private string _categoryHelp;

        /// <summary>
        /// lifetime of the instances of the counters in the category
        /// </summary>
        private PerformanceCounterInstanceLifetime _instanceLifetime;

        /// <summary>
        /// all the counter definitions for the category - can be used create/update the category
        /// </summary>
        private readonly Dictionary<string, CounterCreationData> _perfDefs = new Dictionary<string, CounterCreationData>();

        /// <summary>
        /// all the counters in the category (per instance) created
        /// </summary>
        private readonly Dictionary<string, PerformanceCounter> _perfCounters = new Dictionary<string, PerformanceCounter>();

        /// <summary>
        /// category type for counters
        /// </summary>
        private PerformanceCounterCategoryType _categoryType = PerformanceCounterCategoryType.Unknown;
        /// <summary>
        /// instance name for performance counters in the category. For per-process performance counters a good choice is to uae the process ID.
        /// This allows multiple instances of the same process using a unique performance counter (each one has a different process ID).
        /// </summary>
        private string _instanceName = Process.GetCurrentProcess().Id.ToString();

        /// <summary>
        /// Creates a new performance counter category definition
        /// </summary>
        /// <param name="loggerFactory">needed for log output</param>
        public PerfCounterGroup(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("PerfCategoryDef");
        }

        /// <summary>
        /// builds a counter definition for the provided name, type and help text
        /// </summary>
        /// <param name="type">type of the counter to define</param>
        /// <param name="name">name of the counter to define</param>
        /// <param name="help">help text for the counter</param>
        public void DefineCounter(PerformanceCounterType type, string name, string? help = null)
        {
            // Only type and name are set here, so a counter defined without help keeps the help
            // text CounterCreationData starts with, and ConfigureCategory compares that text to
            // the installed counter.
            var ctr = new CounterCreationData
            {
                CounterType = type,
                CounterName = name,
            };

            if (help != null)
            {
                ctr.CounterHelp = help;
            }
            // The counter name is the dictionary key, so defining the same name twice throws from
            // Dictionary.Add. CreateCounters and every lookup method key on these same names.
            _perfDefs.Add(name, ctr);
        }

        /// <summary>
        /// Return all of the record counter definitions
        /// </summary>
        public IEnumerable<CounterCreationData> CounterDefinitions
        {
            get
            {
                // Includes base counters, unlike CounterDefinitionsWithoutBase.
                return _perfDefs.Values;
            }
        }

        /// <summary>
        /// Return all of the counter definitions that don't start with base so we don't create duplicates when using the API to create performance counters
        /// </summary>
        public IEnumerable<CounterCreationData> CounterDefinitionsWithoutBase
        {
            get
            {
                var ret = new List<CounterCreationData>(_perfDefs.Values.Count);
                foreach (var ctrDef in _perfDefs.Values)
                {
                    // Drops the four base counter types, which serve as denominators for other
                    // counters and are not created on their own.
                    if (ctrDef.CounterType != PerformanceCounterType.AverageBase &&
                        ctrDef.CounterType != PerformanceCounterType.CounterMultiBase &&
                        ctrDef.CounterType != PerformanceCounterType.RawBase &&
                        ctrDef.CounterType != PerformanceCounterType.SampleBase)
                    {
                        ret.Add(ctrDef);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// category name for counters
        /// </summary>
        public string CategoryName => _categoryName;

        /// <summary>
        /// Defines the category name and type for the set of counters
        /// </summary>
        /// <param name="type">performance counter category type - fine to leave as unknown, as it will always be multi-instance</param>
        /// <param name="name">name for category in perf counter cateogry panel</param>
        /// <param name="help">help text describing category shown in perf counter category panel</param>
        public void DefineCategory(PerformanceCounterCategoryType type, string name, string? help = null)
        {
            // Passing Unknown leaves the group undefined for HasBeenDefined, so configuration and
            // counter creation will only warn.
            _categoryType = type;
            _categoryName = name;
            // A null help falls back to the category name, so the help check in HasBeenDefined
            // passes whenever a name was given.
            _categoryHelp = help ?? name;
        }

        /// <summary>
        /// Defines the lifetime of the intance of the performance counter category and instance name. If lifetime is global, 
        /// use the same instance name on all trouter servers to avoid any issues.
        /// Good practice: get process ID of current process using <code>System.Diagnostics.Process.GetCurrentProcess().Id</code>
        /// which will be unique on the machine for only that process and use that string as the instance name.  That allows multiple 
        /// processes to all write to the same category and counter names and have their own instances of the counter set 
        /// (each has a different process ID and hence different instance name of the performance counter category).
        /// </summary>
        /// <param name="lifetime">performance counter instance lifetime</param>
        /// <param name="name">uniqure instace name of this performance counter. Should be unique per machine unless lifetime is global in which case counters will be summed up. </param>
        public void DefineInstance(PerformanceCounterInstanceLifetime lifetime, string? name = null)
        {
            // The lifetime is applied only to counters of a MultiInstance category; CreateCounters
            // ignores it for every other type.
            _instanceLifetime = lifetime;
            // A null name restores the default of the current process ID; process 4312, for
            // example, gets the instance name "4312".
            _instanceName = name ?? Process.GetCurrentProcess().Id.ToString();
        }

        /// <summary>
        /// Gate for ConfigureCategory and CreateCounters: it requires a type other than Unknown,
        /// plus a non-empty name and help.
        /// </summary>
        private bool HasBeenDefined()
        {
            if (_categoryType == PerformanceCounterCategoryType.Unknown)
                return false;

            if (string.IsNullOrEmpty(_categoryName))
                return false;

            if (string.IsNullOrEmpty(_categoryHelp))
                return false;

            return true;
        }

        /// <summary>
        /// Configures the perfcounter categories on the system. Will verify if the counters are already defined, and if they
        /// are defined incorrectly, will first delete them all and then reinstall the counters. If the counters are already
        /// defined as they are defined here, then will do nothing.
        /// </summary>
        public void ConfigureCategory()
        {
            if (!HasBeenDefined())
            {
                _logger.LogWarning("Unable to configure perf counter category because it hasn't been properly defined");
                return;
            }

            // Times the check and any rebuild, for the log messages only.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // ok, now create the category if it doesn't exist already. If it already exists, ensure it has all the counters we want installed
            if (PerformanceCounterCategory.Exists(_categoryName))
            {
                // verify counters and recreate if not up to date
                bool recreate = false;
                // Reads the installed layout: the counters of the first instance when any
                // instances exist, otherwise the category's own counters.
                var pcc = new PerformanceCounterCategory(_categoryName);
                pcc.ReadCategory();
                var instanceNames = pcc.GetInstanceNames();
                var installed = instanceNames.Length > 0 ? pcc.GetCounters(instanceNames[0]) : pcc.GetCounters();
                string messages = "";
                // A count mismatch alone forces a rebuild; for example, 10 definitions against 9
                // installed counters lead to delete and create.
                if (installed.Length != _perfDefs.Count)
                {
                    recreate = true;
                    messages = $"Number of counters in '{_categoryName}' category is {installed.Length} and does not match expected count of {_perfDefs.Count}. ";
                }
                else
                {
                    // quickly check to see if the counters installed are the same ones as expected. If they are,
                    // the return, if not, then we need to delete that catgory and re-install it.
                    foreach (var ctr in installed)
                    {
                        // Counters are matched by name. Each comparison overwrites recreate, but
                        // the loop stops at the first true value, so a mismatch is never lost.
                        if (_perfDefs.TryGetValue(ctr.CounterName, out CounterCreationData ccd))
                        {
                            try
                            {
                                // Help must match exactly under ordinal comparison, and the
                                // counter type must be equal; any difference marks the category
                                // for rebuild.
                                recreate = !ccd.CounterHelp.Equals(ctr.CounterHelp, StringComparison.Ordinal) || !ccd.CounterType.Equals(ctr.CounterType);
                                if (recreate)
                                {
                                    messages = "Installed '" + ctr.CounterName + "' counter is different in type or help text compared to expected. ";
                                }
                            }
                            catch (Exception ex)
                            {
                                // If reading the installed counter throws, the category is rebuilt
                                // anyway. InvalidOperationException is logged as a warning and any
                                // other exception as an error, with the installed counter names
                                // listed.
                                recreate = true;
                                var installedStr = installed.Aggregate("", (string agg, PerformanceCounter pcNext) => { return agg + pcNext.CounterName + "; "; });
                                var message = $"Will delete and re-create '{_categoryName}' category and counters due to error when matching counter with name={ccd.CounterName}, type={ccd.CounterType}, " +
                                    $"help={ccd.CounterHelp}. Number of counters in the category is {installed.Length}, expected {_perfDefs.Count}. Ex: {ex}. " +
                                    $"Installed counters: {installedStr}; Elapsed time: {sw.ElapsedMilliseconds}";
                                if (ex is InvalidOperationException)
                                {
                                    _logger.LogWarning(message);
                                }
                                else
                                {
                                    _logger.LogError(message);
                                }
                            }
                        }
                        else
                        {
                            // An installed counter with no matching definition means the layouts
                            // differ, so the category is rebuilt.
                            recreate = true;
                            messages = "Cannot find installed '" + ctr.CounterName + "' counter in list of expected counters. ";
                        }
                        if (recreate)
                        {
                            break;
                        }
                    }
                }

                // Nothing on the machine changes when every installed counter matched by name,
                // help and type.
                if (!recreate)
                {
                    var elapsedOK = sw.ElapsedMilliseconds;
                    _logger.LogInformation($"'{_categoryName}' perf counters already up to date. Elapsed time: {elapsedOK}");
                    return;
                }
                else
                {
                    // Restarting the stopwatch makes the creation time logged at the end exclude
                    // the time spent checking.
                    sw.Restart();
                    _logger.LogInformation(messages + "Deleting category " + _categoryName + ".");
                    // Delete and the Create below act on the category registered on the machine,
                    // not only on this process's instance of it.
                    PerformanceCounterCategory.Delete(_categoryName);
                }
            }

            // Reached either when the category did not exist or after it was deleted. The category
            // is created with every definition, base counters included.
            var counterDefinitions = new CounterCreationDataCollection();
            foreach (var ctrDef in _perfDefs.Values)
            {
                counterDefinitions.Add(ctrDef);
                _logger.LogInformation("Defining perf counter {_categoryName}\\{CounterName}", _categoryName, ctrDef.CounterName);
            }
            PerformanceCounterCategory.Create(_categoryName, _categoryHelp, _categoryType, counterDefinitions);
            var elapsed = sw.ElapsedMilliseconds;

            _logger.LogInformation($"Elapsed time to create category counters: {elapsed}");
        }

        /// <summary>
        /// Creates all the defined counters in the appropriate scope (global or per instance)
        /// </summary>
        public void CreateCounters()
        {
            if (!HasBeenDefined())
            {
                _logger.LogWarning("Unable to create perf counters because the category hasn't been properly defined");
                return;
            }
            // Counters can be opened only for a category that already exists on the machine, so
            // ConfigureCategory, or an earlier install, must come first.
            if (PerformanceCounterCategory.Exists(_categoryName))
            {
                // Clearing first lets CreateCounters run again without duplicate-key errors from
                // Add.
                _perfCounters.Clear();
                foreach (var ctrDef in _perfDefs.Values)
                {
                    PerformanceCounter ctr;
                    // MultiInstance categories get a named instance with the chosen lifetime; any
                    // other category type gets a counter with no instance name.
                    if (_categoryType == PerformanceCounterCategoryType.MultiInstance)
                    {
                        // ReadOnly false makes the counter writable, and RawValue 0 starts its
                        // value at zero every time the counters are created.
                        ctr = new PerformanceCounter
                        {
                            ReadOnly = false,
                            InstanceLifetime = _instanceLifetime,
                            CategoryName = _categoryName,
                            CounterName = ctrDef.CounterName,
                            InstanceName = _instanceName,
                            RawValue = 0,

                        };
                    }
                    else
                    {
                        ctr = new PerformanceCounter
                        {
                            ReadOnly = false,
                            CategoryName = _categoryName,
                            CounterName = ctrDef.CounterName,
                            RawValue = 0,
                        };
                    }
                    _perfCounters.Add(ctrDef.CounterName, ctr);

                    _logger.LogTrace("Created perf counter {_categoryName}\\{CounterName}", _categoryName, ctrDef.CounterName);
                }
                _logger.LogInformation("Created {_categoryName} perf counters. Count: {Count} ", _categoryName, _perfDefs.Values.Count);
            }
            else
            {
                _logger.LogWarning("Unable to create perf counters because category {_categoryName} hasn't been configured", _categoryName);
            }
        }

        /// <summary>
        /// Resets the counter values to zero
        /// </summary>
        public void ZeroCounters()
        {
            // Touches only counters opened by CreateCounters, so it does nothing before that call.
            foreach (var ctr in _perfCounters.Values)
            {
                ctr.RawValue = 0;
            }
        }

        /// <summary>
        /// Assigns the supplied action to the counter with the specified name
        /// </summary>
        /// <param name="name">name of the counter to get</param>
        /// <param name="action">user defined action to apply if the name is found</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AdjustCounter(string name, Action<PerformanceCounter> action)
        {
            // Hands the caller the counter itself for operations the other helpers do not cover.
            // An unknown name is ignored, and the action is not invoked.
            if (_perfCounters.TryGetValue(name, out PerformanceCounter counter))
            {
                action.Invoke(counter);
            }
        }

        /// <summary>
        /// Increments or decrements the specified counter by the specified amount.
        /// Fastest path for single increment/decrement.
        /// Will do nothing if the counter is not found, which shouldn't ever happen in production scenarios
        /// </summary>
        /// <param name="name">name of the counter to get</param>
        /// <param name="amount">amount to incrament/decrement the counter by. Default is 1</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCounter(string name, long amount = 1)
        {
            // Unknown names fall through with no effect and no error.
            if (_perfCounters.TryGetValue(name, out PerformanceCounter counter))
            {
                // fast paths
                if (amount == 1)
                {
                    // An amount of exactly 1 uses Increment and exactly -1 uses Decrement. Every
                    // other amount, including 0, goes through IncrementBy.
                    counter.Increment(); return;
                }
                else if (amount == -1)
                {
                    counter.Decrement(); return;
                }
                // calls internal UnsafeIncrementBy. If that fails to call CounterSample.UnsafeIncrementBy (if the category instance doesn't exist,
                // the instance is out of sync with the category, or the counter uses a multiple counter type) then Interlocked.Add is used to fall back to locked add
                counter.IncrementBy(amount);
            }
        }
        /// <summary>
        /// Decrements the specified counter by the specified amount.
        /// Fastest path for single increment/decrement.
        /// Will do nothing if the counter is not found, which shouldn't ever happen in production scenarios
        /// </summary>
        /// <param name="name">name of the counter to get</param>
        /// <param name="amount">amount to incrament/decrement the counter by. Default is 1</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DecrementCounter(string name, long amount = 1)
        {
            // Negates the amount, so DecrementCounter(name) reaches Decrement through -1, and
            // DecrementCounter(name, 5) becomes IncrementBy(-5).
            IncrementCounter(name, -amount);
        }

        /// <summary>
        /// Sets the counter to the specified value. Will do nothing if the counter is not found, which shouldn't ever happen in production scenarios.
        /// </summary>
        /// <param name="name">Name of the performance counter to set</param>
        /// <param name="value">value to set</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetCounter(string name, long value)
        {
            if (_perfCounters.TryGetValue(name, out PerformanceCounter counter))
            {
                // Overwrites the stored value rather than adjusting it.
                counter.RawValue = value;
            }
        }
    }
}
