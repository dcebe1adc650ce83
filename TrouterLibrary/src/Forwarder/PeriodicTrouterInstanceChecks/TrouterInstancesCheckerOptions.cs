/*
 * Options for the periodic instance checker: RunInterval is the time between status-check rounds,
 * and it carries a range-validation attribute.
 */
using System;
using Microsoft.R9.Extensions.Data.Validation;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks
{
    public class TrouterInstancesCheckerOptions
    {
        /// <summary>
        /// The loop interval.
        /// </summary>
        [TimeSpan(1000, Exclusive = true)]
        public TimeSpan RunInterval { get; set; }
    }
}
