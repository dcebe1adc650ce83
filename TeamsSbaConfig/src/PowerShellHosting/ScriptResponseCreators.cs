/*
 * Turns the output objects and streams of a finished PowerShell pipeline into the response types
 * that PowerShellHost returns. Each creator's Create builds one response, fills its ScriptLogs
 * through the base class, and maps the output in one of four ways: to property dictionaries, to
 * nothing, to one primitive value, or to instances of T matched by property name. The WithReport
 * creators repeat those steps and also copy a report string given at construction into the
 * response. Create can receive null output when RunScript recovers from a terminating script
 * error, and each creator treats that case in its own way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using TeamsSbaConfig.Model.Responses;

namespace TeamsSbaConfig.PowerShellHosting
{
    public class ScriptResponsePropertiesCreator : ScriptResponseBaseCreator
    {
        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            var result = new ScriptResponseProperties();

            SetPsLogsResult(powerShell, result);
            SetPsPropertiesResults(invokeResult, result);

            return result;
        }

        /// <summary>
        /// Null output, as in the RunScript fallback, gives null ResultProperties. Otherwise each
        /// output object with properties becomes one name-to-value dictionary, in output order.
        /// </summary>
        protected void SetPsPropertiesResults(PSDataCollection<PSObject> invokeResult, ScriptResponseProperties result)
        {
            if (invokeResult == null)
            {
                result.ResultProperties = null;
            }
            else
            {
                var resultList = new List<Dictionary<string, object>>();
                result.ResultProperties = resultList;

                foreach (var psResult in invokeResult)
                {
                    // Null entries and objects without properties produce no dictionary, so the
                    // list can be shorter than the output.
                    if (psResult == null)
                    {
                        continue;
                    }

                    var t = psResult.GetType();
                    if (t.IsPrimitive || t == typeof(string))
                    {
                        throw new ArgumentException("Unexpected primitive or string PSObject");
                    }

                    if (psResult.Properties == null)
                    {
                        continue;
                    }

                    var dic = new Dictionary<string, object>();
                    resultList.Add(dic);

                    foreach (var psProp in psResult.Properties)
                    {
                        // Skip
                        // - ScriptProperties: They eval dynamically every time which is expensive and forbid our deserialize
                        if (psProp is PSScriptProperty)
                        {
                            continue;
                        }

                        dic.Add(psProp.Name, psProp.Value);
                    }
                }


            }
        }
    }

    public class ScriptResponseNoResultCreator : ScriptResponseBaseCreator
    {
        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            // Accepts null output, but any output item fails. Example: a script that emits one
            // line gives "Unexpected 1 results. Expected 0", before any stream logs are collected.
            if (invokeResult != null)
            {
                if (invokeResult.Count > 0)
                {
                    throw new ArgumentException(string.Format("Unexpected {0} results. Expected 0", invokeResult.Count));
                }
            }

            var result = new ScriptResponseNoResult();

            SetPsLogsResult(powerShell, result);

            return result;
        }
    }

    public class ScriptResponsePrimitiveOrStringCreator<T> : ScriptResponseBaseCreator
    {
        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            // Null output makes the RunScript fallback throw, so a terminating error surfaces as
            // the original RuntimeException.
            if (invokeResult == null)
            {
                throw new ArgumentNullException("Unexpected null result");
            }

            if (invokeResult.Count != 1)
            {
                throw new ArgumentException(string.Format("Unexpected {0} results. Expected 1", invokeResult.Count));
            }

            var result = new ScriptResponsePrimitiveOrString<T>();

            SetPsLogsResult(powerShell, result);

            var obj = invokeResult.First();
            if (obj == null)
            {
                result.Result = default(T);
            }
            else
            {
                // An unboxing cast, so the script must emit exactly type T. Example: an Int32
                // result with T as long throws InvalidCastException.
                result.Result = (T)obj.BaseObject;
            }

            return result;
        }
    }

    public class ScriptSingleResponseCreator<T> : ScriptResponseBaseCreator
        where T : new()
    {
        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            var result = new ScriptSingleResponse<T>();

            SetPsLogsResult(powerShell, result);

            // Output of zero or several objects is not an error here: Result keeps its default and
            // only the logs are set.
            if (invokeResult != null && invokeResult.Count == 1)
            {
                SetPsSingleResultProperties(invokeResult, result);
            }

            return result;
        }

        /// <summary>
        /// Builds a TR by reading each of its public properties from the PowerShell object's
        /// property of the same name, ignoring case. A null object or one without properties
        /// returns default(TR), which is null for reference types.
        /// </summary>
        protected TR MapProperties<TR>(PSObject psObject)
            where TR : new()
        {
            if (psObject == null)
            {
                return default(TR);
            }

            var psProps = psObject.Properties;
            if (psProps == null || !psProps.Any())
            {
                return default(TR);
            }

            var obj = new TR();

            var objProps = typeof(TR).GetProperties();
            foreach (var dstProp in objProps)
            {
                // Every destination property must exist on the script object, even when its value
                // would be null; a missing one aborts the whole mapping.
                var srcProp = psProps.FirstOrDefault(p => p.Name.Equals(dstProp.Name, StringComparison.OrdinalIgnoreCase));
                if (srcProp == null)
                {
                    throw new InvalidOperationException(string.Format("Cannot find PS result property '{0}'", dstProp.Name));
                }

                var srcValue = srcProp.Value;
                // A null source value leaves the destination at whatever value new TR() gave it.
                if (srcValue != null)
                {
                    var srcPropType = srcValue.GetType();
                    // Conversions are tried in this order: direct assignment, enum parse,
                    // IConvertible conversion, then ToString into a string property. Example:
                    // "active" parses to an enum member Active ignoring case, and Int32 42 into a
                    // long property goes through Convert.ChangeType.
                    if (dstProp.PropertyType.IsAssignableFrom(srcPropType))
                    {
                        dstProp.SetValue(obj, srcProp.Value);
                    }
                    else if (dstProp.PropertyType.IsEnum)
                    {
                        var enumVal = Enum.Parse(dstProp.PropertyType, srcProp.Value.ToString(), ignoreCase: true);
                        dstProp.SetValue(obj, enumVal);
                    }
                    else
                    {
                        if (typeof(IConvertible).IsAssignableFrom(srcPropType))
                        {
                            var convertedValue = Convert.ChangeType(srcProp.Value, dstProp.PropertyType);
                            dstProp.SetValue(obj, convertedValue);
                        }
                        else if (dstProp.PropertyType == typeof(string))
                        {
                            dstProp.SetValue(obj, srcProp.Value.ToString());
                        }
                        else
                        {
                            throw new InvalidCastException(string.Format("Cannot set '{0}' value of type '{1}' to response property of type '{2}'", dstProp.Name, srcProp.TypeNameOfValue, dstProp.PropertyType.ToString()));
                        }
                    }
                }
            }

            return obj;
        }

        protected void SetPsSingleResultProperties<TR>(PSDataCollection<PSObject> invokeResult, ScriptSingleResponse<TR> result)
            where TR : new()
        {
            // Unlike Create above, this throws on null, zero or several results. The WithReport
            // creator calls it directly, so its single result is mandatory.
            if (invokeResult == null || invokeResult.Count == 0)
            {
                throw new InvalidOperationException("Cannot map null/zero response results to single result");
            }

            if (invokeResult.Count != 1)
            {
                throw new InvalidOperationException(string.Format("Cannot map {0} response results to a single response", invokeResult.Count));
            }

            result.Result = MapProperties<TR>(invokeResult.First());
        }
    }

    public class ScriptMultiResponseCreator<T> : ScriptSingleResponseCreator<T>
        where T : new()
    {
        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            var result = new ScriptMultiResponse<T>();

            SetResults(result, powerShell, invokeResult);

            return result;
        }

        protected void SetResults(ScriptMultiResponse<T> result, PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            SetPsLogsResult(powerShell, result);

            // Null output leaves Results unset, while output with no items gives an empty list.
            if (invokeResult != null)
            {
                var objResults = new List<T>();
                foreach (PSObject psResult in invokeResult)
                {
                    // Items that map to null, which are null objects or objects without properties
                    // for reference-type T, are dropped from Results.
                    var obj = MapProperties<T>(psResult);
                    if (obj != null)
                    {
                        objResults.Add(obj);
                    }
                }

                result.Results = objResults;
            }
        }
    }


    ////
    //// WithReport
    ////

    public class ScriptResponseWithReportCreator : ScriptResponsePropertiesCreator
    {
        protected string _report;

        public ScriptResponseWithReportCreator(string reportFileUrl)
        {
            _report = reportFileUrl;
        }

        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            var result = new ScriptResponseWithReport
            {
                Report = _report
            };

            // Same steps as ScriptResponsePropertiesCreator.Create, with Report set first.
            SetPsLogsResult(powerShell, result);
            SetPsPropertiesResults(invokeResult, result);

            return result;
        }
    }

    public class ScriptResponseNoResultWithReportCreator : ScriptResponseNoResultCreator
    {
        protected string _report;

        public ScriptResponseNoResultWithReportCreator(string reportFileUrl)
        {
            _report = reportFileUrl;
        }

        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            var result = new ScriptResponseNoResultWithReport
            {
                Report = _report
            };

            // Only collects the logs: output items are neither checked nor mapped here, unlike the
            // base Create, which rejects any output.
            SetPsLogsResult(powerShell, result);

            return result;
        }
    }

    public class ScriptSingleResponseWithReportCreator<T> : ScriptSingleResponseCreator<T>
        where T : new()
    {
        private string _report;

        public ScriptSingleResponseWithReportCreator(string reportFileUrl)
        {
            _report = reportFileUrl;
        }

        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            var result = new ScriptSingleResponseWithReport<T>
            {
                Report = _report
            };

            SetPsLogsResult(powerShell, result);
            // Uses the strict single-result mapping, so zero or several output objects, or null
            // output, throw InvalidOperationException.
            SetPsSingleResultProperties(invokeResult, result);

            return result;
        }
    }

    public class ScriptMultiResponseWithReportCreator<T> : ScriptMultiResponseCreator<T>
        where T : new()
    {
        private string _report;

        public ScriptMultiResponseWithReportCreator(string reportFileUrl)
        {
            _report = reportFileUrl;
        }

        public override ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult)
        {
            var result = new ScriptMultiResponseWithReport<T>
            {
                Report = _report
            };

            // Shares the base class's logs and mapping; only the response type and its Report
            // differ.
            SetResults(result, powerShell, invokeResult);

            return result;
        }
    }
}
