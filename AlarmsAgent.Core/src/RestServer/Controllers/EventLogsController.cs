/*
 * Returns event log records under api/alarms/eventLogs, either for the EventViewerManager's
 * default set of logs or for a comma-separated list of log names. Both actions share one static
 * flag, so only one history request of either kind runs at a time, and the others get a 400. After
 * reading, each log's highest returned record id is stored through
 * EventLogFileHelper.UpdateLogRecordId. The no-argument form returns an empty response when the
 * manager is off, while the named form reports that case as a 400.
 */
using AlarmsAgent.Core.Alarms.EventViewer;
using AlarmsAgent.Core.RestServer.Validators;
using NLog;
using RestModel.Model;
using RestModel.Response;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/alarms/eventLogs")]
    public class EventLogsController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;
        /// <summary>
        /// Static and shared by both GetEventLogHistory overloads and every controller instance; it
        /// holds 1 while a request is in progress.
        /// </summary>
        private static int _taskAlreadyRunning;

        public EventLogsController(Controller controller)
        {
            this._controller = controller;
        }

        [Route("")]
        [HttpGet]
        public async Task<EventViewerResponse> GetEventLogHistory()
        {
            // Only the caller that swaps 0 to 1 proceeds. The flag stays 1 across the await below
            // and is cleared in finally once the task completes.
            if (Interlocked.CompareExchange(ref _taskAlreadyRunning, 1, 0) == 0) // Task is not running. now only one task will be running
            {
                try
                {
                    EventViewerResponse response = new EventViewerResponse();

                    IAlarm alarmMgr;
                    _controller.SystemAlarms.TryGetValue(EAlarams.EventViewer, out alarmMgr);
                    EventViewerManager eventMgr = alarmMgr as EventViewerManager;

                    if (eventMgr != null && eventMgr.IsOn())
                    {
                        // The result is keyed by log name, and each value carries Records, a
                        // HasMore marker and MaxRecordId.
                        var eventResult = await eventMgr.GetRecordsFromLogsAsync();

                        foreach (var record in eventResult)
                        {
                            EventLogRecords rec = new EventLogRecords { EventRecordData = record.Value.Records, HasMore = record.Value.HasMore };

                            response.EventLogsAndRecords.Add(record.Key, rec);

                            // A MaxRecordId of 0 or less is not stored, so the saved id for that
                            // log stays unchanged.
                            if (record.Value.MaxRecordId > 0)
                            {
                                eventMgr.EventLogFileHelper.UpdateLogRecordId(record.Key, record.Value.MaxRecordId);
                            }
                        }
                    }
                    else
                    {
                        // Unlike the named overload, an off or missing manager is only logged
                        // here, and the empty response is still returned as a success.
                        log.Warn($"Alarm '{EAlarams.EventViewer}' is OFF");
                    }

                    return response;
                }

                catch (Exception e)
                {
                    log.Error(e, "error in GetEventLogHistory");
                    var message = WebServiceStarter.CreateErrorMessageFromException(e);

                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
                }
                finally
                {
                    _taskAlreadyRunning = 0;
                }
            }

            // Reached only when another request already held the flag.
            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"GetEventLogHistory is already running"));
        }

        [Route("{eventLogs}")]
        [HttpGet]
        public async Task<EventViewerResponse> GetEventLogHistory(string eventLogs)
        {
            if (Interlocked.CompareExchange(ref _taskAlreadyRunning, 1, 0) == 0) // Task is not running. now only one task will be running
            {
                try
                {
                    EventViewerResponse response = new EventViewerResponse();

                    IAlarm alarmMgr;
                    _controller.SystemAlarms.TryGetValue(EAlarams.EventViewer, out alarmMgr);
                    // Null when the EventViewer entry is absent or of another type, and the check
                    // below handles that like an off alarm.
                    EventViewerManager eventMgr = alarmMgr as EventViewerManager;

                    if (eventMgr != null && eventMgr.IsOn())
                    {
                        // For example, "System,Application" gives ["System","Application"], while
                        // "System,,Application" also yields an empty name in the middle.
                        string[] split = eventLogs.Split(',');
                        if (split != null)
                        {
                            // Duplicate names collapse into one key because the dictionary indexer
                            // overwrites.
                            Dictionary<string, string> logs = CreateDicFromArray(split);

                            // Only the named logs are passed to the manager, each paired with a
                            // null value.
                            var eventResult = await eventMgr.GetRecordsFromLogsAsync(logs);

                            foreach (var record in eventResult)
                            {
                                // Each log's records are copied into the response with their
                                // HasMore marker, so the caller can tell when more records remain.
                                EventLogRecords rec = new EventLogRecords { EventRecordData = record.Value.Records, HasMore = record.Value.HasMore };

                                response.EventLogsAndRecords.Add(record.Key, rec);

                                if (record.Value.MaxRecordId > 0)
                                {
                                    eventMgr.EventLogFileHelper.UpdateLogRecordId(record.Key, record.Value.MaxRecordId);
                                }
                            }
                        }
                        else
                        {
                            throw new Exception($"Incorrect input '{eventLogs}'");
                        }
                    }
                    else
                    {
                        // Thrown inside try, so it becomes a 400, and the finally still clears the
                        // flag.
                        throw new Exception($"Alarm '{EAlarams.EventViewer}' is OFF");
                    }

                    return response;
                }
                catch (Exception e)
                {
                    log.Error(e, "error in GetEventLogHistory");
                    var message = WebServiceStarter.CreateErrorMessageFromException(e);

                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
                }
                finally
                {
                    _taskAlreadyRunning = 0;
                }
            }

            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"GetEventLogHistory is already running"));
        }

        /// <summary>
        /// Builds a map whose keys are the given names and whose values are all null, sized to the
        /// array length; for example, ["A","B","A"] yields {A:null, B:null}.
        /// </summary>
        private Dictionary<string, string> CreateDicFromArray(string[] eventLogs)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(eventLogs.Length);

            foreach (string key in eventLogs)
            {
                dic[key] = null;
            }

            return dic;
        }
    }
}
