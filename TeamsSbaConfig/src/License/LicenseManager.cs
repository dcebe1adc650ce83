/*
 * Holds the application's license state in a lazily created process-wide singleton. Init first
 * runs a hardware-mapping script: only when it fails with the "Unidentified hardware" message is
 * the machine treated as virtual edition and the license file checked through Update; otherwise
 * the license is simply marked valid. Update reads the "Expired" date from
 * LicenseHelper.ReadLicenseFile, sets HasValidLicense on every path and, on success, starts a
 * daily timer that logs approaching expiry. Each Update and each timer tick raises LicenseChanged
 * with the current validity and expiration.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;
using NLog;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.PowerShellHosting;

namespace TeamsSbaConfig.License
{
	internal class LicenseManager : IDisposable
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Key looked up in the dictionary returned by LicenseHelper.ReadLicenseFile.
		/// </summary>
		private const string s_expired = "Expired";
		//Singleton pattern for LicenseManager
		private static volatile LicenseManager _instance = null;
		private static object _syncRoot = new Object();

		/// <summary>
		/// Compared for exact equality with the inner exception message in DetectVirtualEdition.
		/// </summary>
		private const string HardwareUnknown = "Unidentified hardware";

		private bool _isTrialLicense;
		private DateTime _licenseExpiration;

		private Timer _timer;
		/// <summary>
		/// 0 when no expiration check is running and 1 while one is; switched with
		/// Interlocked.CompareExchange.
		/// </summary>
		private int _timerLock;


		public event EventHandler<LicenseEventArgs> LicenseChanged;

		// -------------------------Public Methods------------------------------
		#region License Data Members Propeties

		public bool HasValidLicense { get; private set; }
		public bool IsVirtualEdition { get; private set; }

		public bool IsTrialLicense
		{
			get { return _isTrialLicense; }
		}

		public DateTime LicenseExpiration
		{
			get { return _licenseExpiration; }
		}

		#endregion

		#region publiv Methods

		/// <summary>
		/// Starts as trial, not valid and not virtual; _licenseExpiration keeps its default value
		/// until SetLicense runs.
		/// </summary>
		public LicenseManager()
		{
			_isTrialLicense = true;
			HasValidLicense = false; 
			IsVirtualEdition = false;
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Singleton pattern for License object
		/// </summary>
		public static LicenseManager Instance
		{
			get
			{
				if (_instance == null)
				{
					// Double-checked locking: the second null test inside the lock stops two
					// threads that both passed the first test from creating two instances.
					lock (_syncRoot)
					{
						if (_instance == null)
						{
							try
							{
								_instance = new LicenseManager();
							}
							catch (Exception ex)
							{
								log.Fatal(ex, "Configuration error");
								// The exception is logged and rethrown, and _instance stays null,
								// so the next access tries construction again.
								throw;
							}
						}
					}
				}

				return _instance;

			}
		}

		/// <summary>
		/// Checks the license on a virtual edition only; otherwise the license is valid.
		/// </summary>
		public  void Init()
		{
			if (DetectVirtualEdition())
			{
				Update();
			}
			else
			{
				HasValidLicense = true;
			}
		}

		/// <summary>
		/// Check if the app has a valid license. If not, falls back to trial license.
		/// </summary>
		public void Update()
		{
			bool isValidLicense = false;
			try
			{
				object expire;
				// A missing key, a null value, or a non-string value (the cast below throws) all
				// end in the general catch and leave the license invalid.
				if (!LicenseHelper.ReadLicenseFile().TryGetValue(s_expired, out expire) || expire == null)
					throw new ApplicationException("Failed to read license expiration date");
				DateTime expireDateTime;
				if (!DateTime.TryParseExact((string)expire, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out expireDateTime))
					throw new ApplicationException("Failed parse expiration date");
				// The extra day keeps the license valid for the whole expiry day, since the parsed
				// date is midnight at its start and is compared with local DateTime.Now.
				expireDateTime = expireDateTime.AddDays(1);
				if (expireDateTime < DateTime.Now)
					throw new ApplicationException("License expired");

				SetLicense(expireDateTime);
				isValidLicense = true;
			}
			catch (System.IO.FileNotFoundException)
			{
				log.Warn("License not installed");
			}
			catch (Exception ex)
			{
				log.Warn(ex, "Failed to get license. Using trial license");
			}
			finally
			{
				// Runs on every path, including exceptions, so HasValidLicense always reflects
				// this call and the event is raised each time.
				if (!isValidLicense)
				{
					HasValidLicense = false; 
					log.Warn("Using trial license");
				}	
				else 
				{
					HasValidLicense = true;
				}
				RaiseEventIfChanged();
			}
		}
		#endregion

		#region Private Methods
		private bool DetectVirtualEdition()
		{
			try
			{
				var ps = ".\\Get-NetworkAdapterMapping.ps1";

				var psHost = new PowerShellHost(new PowerShellHostSettings());

				var parameters = new Dictionary<string, object>();
				parameters.Add("Verbose", true);

				// Task.Wait wraps a script failure in an AggregateException, which is why the
				// catch inspects InnerException instead of the exception's own message.
				var task = psHost.GetScriptMultiResponse<NetworkAdapterMappingResponse>(ps, parameters);
				task.Wait();
				var res = task.Result;
			}

			catch (Exception ex)
			{
				// A successful run or any other error leaves IsVirtualEdition as it was, so the
				// method then returns false unless it was already set.
				if (ex.InnerException != null && ex.InnerException.Message == HardwareUnknown)
				{
					log.Info("Hardware type is {0}", ex.InnerException.Message);
					IsVirtualEdition = true;
				}
			}
			return IsVirtualEdition;

		}

		private void SetTrialLicense()
		{
			_isTrialLicense = true;
			_licenseExpiration = DateTime.MaxValue;
			StopLicenseTimer();
		}

		private void SetLicense(DateTime expireDateTime)
		{
			_isTrialLicense = false;
			_licenseExpiration = expireDateTime;
			StartLicenseTimer();
		}

		private void RaiseEventIfChanged()
		{
			var evt = new LicenseEventArgs(HasValidLicense, _licenseExpiration);
			if (LicenseChanged != null)
			{
				LicenseChanged(this, evt);
			}
		}

		private void StartLicenseTimer()
		{

			TimeSpan period = TimeSpan.FromHours(24);
			// A due time of zero runs the first check immediately, then once every 24 hours.
			_timer = new System.Threading.Timer(LicenseExpirationCheck, null, TimeSpan.Zero, period);
		}

		private void StopLicenseTimer()
		{
			try 
			{
				if(_timer != null)
				{
					_timer.Dispose();
					_timer = null;
				}
			}
			catch(Exception ex)
			{
				log.Warn(ex, "StopLicenseTimer error");

			}
		}

		private void LicenseExpirationCheck(Object state)
		{
			try
			{
				if (Interlocked.CompareExchange(ref _timerLock, 1, 0) == 1)
				{
					log.Warn("Previous timer callback is still running");
					return;
				}

				// TimeSpan.Days truncates, so 59 days and 23 hours counts as 59 and logs a
				// warning, while 5 hours counts as 0 and logs "today".
				var timeDiff = _licenseExpiration - DateTime.Now;
				if (timeDiff < TimeSpan.Zero)
				{
					log.Warn("License expired!");
				}
				else if (timeDiff.Days == 0)
				{
					log.Warn("License will expire today!");
				}
				else if (timeDiff.Days < 60)
				{
					log.Warn("License will expire in {0} days", timeDiff.Days);
				}
			}
			catch(Exception ex)
			{
				log.Warn(ex, "LicenseExpirationCheck error");
			}
			finally
			{
				_timerLock = 0;
			}

			// Outside the try, so the event is raised on every tick, including ticks skipped
			// because a previous check was still running.
			RaiseEventIfChanged();

		}
		#endregion Private Methods
	}
}
