/*
 * Handles SNMP set requests that configure a license server. ParseRequest writes ordinary
 * variables to the MIB at once, while HandleLicense, in check-only mode, gathers the five
 * license-server fields into one settings object and reports each field as a bit. Only a complete
 * set starts a background server-connection update and is then stored by a second, write-mode
 * pass. An incomplete set is logged and fails the commit. A pool-update variable is only flagged,
 * never stored.
 */
using System;
using System.Threading.Tasks;
using Dart.Snmp;
using MainAgent.LicenseManager;
using MainAgent.Model.Rest;

namespace MainAgent.SnmpLayer
{
    class SnmpRequestHandler
    {
        private Agent _snmpAgent;
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stores the agent and reports success. ParseRequest uses the agent passed to it, not this
        /// field.
        /// </summary>
        public int Init(Agent snmpAgent)
        {

            log.Info("SnmpLayer: SnmpRequestHandler::Init");
            _snmpAgent = snmpAgent;
            return ErrorCodes.Success;
        }

        public ErrorStatus ParseRequest(Agent agent, RequestMessage request)
        {
            // Bitwise OR of the HandleLicense codes, with one bit per license-server field seen.
            // 31 means all five bits (1, 2, 4, 8 and 16) are present.
            var totalValidationCode = 0;
            bool bUpdateLicense = false;

            ErrorStatus errStatus = ErrorStatus.NoError; //default value

            LicenseManagerSettings licenseData = new LicenseManagerSettings();

            //update single mib value
            foreach (Variable var in request.Variables)
            {
                try
                {
                    // The pool-update variable skips both HandleLicense and the MIB write.
                    if (var.Id.Contains(agent.Mib["acSysActionSetLicensePoolUpdate"].Oid))
                    {
                        bUpdateLicense = true;
                        continue;
                    }
                    var validationErrorCode = HandleLicense(var, agent, true, ref licenseData);
                    totalValidationCode |= validationErrorCode;
                    // Zero means the variable is not a license-server field, so it is written now.
                    // License fields wait until the whole set has been checked.
                    if (validationErrorCode == 0)
                    {
                        SnmpMibValues.SetMibValue(agent, var.Definition.Name, var.Value);
                    }
                }
                catch (Exception ex)
                {
                    // A failure skips only this variable, so its bit is never added. A field whose
                    // value cannot be read therefore makes the set incomplete.
                    Console.WriteLine(ex.ToString());
                }
            }
            
            if (totalValidationCode != 0)
            {
                if (totalValidationCode == 31) //all fields must exist
                {
                    // Starts before the second pass stores the fields. It receives the pool-update
                    // flag instead of a separate license update being started.
                    Task.Run(() =>
                    {
                        LicenseHandler.Instance.UpdateServerConnection(licenseData, bUpdateLicense);
                    });

                    // Write mode stores only the five license fields, since the other variables
                    // were written in the first pass.
                    foreach (Variable var in request.Variables)
                    {
                        HandleLicense(var, agent, false, ref licenseData);
                    }

                }
                else
                {
                    // XOR with 31 leaves the missing fields. For example, IP, port and username
                    // give 7, and 7 ^ 31 = 24, so password and enable are absent.
                    var invalidFields = totalValidationCode ^ 31;
                    log.Error("SnmpLayer: Recieve acSysLicenseServer request with missing fields (bitmask {0}", invalidFields);
                    errStatus = ErrorStatus.CommitFailed;
                }
            }
            else if (bUpdateLicense)
            {
                // Reached only when no license-server field came with the pool-update variable.
                log.Info("SnmpLayer: Recieve load license set action");
                Task.Run(() => {
                    LicenseHandler.Instance.StartLicenseUpdate();
                });
            }
            return errStatus;
        }


        /// <summary>
        /// In check-only mode, returns the field's bit and copies its value into licenseData
        /// without touching the MIB. In write mode, returns 0 and stores the value. An unrecognised
        /// variable returns 0 either way, and a repeated field leaves its later value in
        /// licenseData.
        /// </summary>
        private int HandleLicense(Variable var, Agent agent, bool bCheckOnly, ref LicenseManagerSettings licenseData)
        {
            int errCode = 0;
            bool writeData = false;
            
            if (var.Id.Contains(agent.Mib["acSysLicenseServerPrimaryIP"].Oid))
            {
                if (bCheckOnly)
                {
                    errCode = 1;
                    licenseData.LicenseManagerAddress = var.Value.ToString();
                }
                else
                {
                    writeData = true;
                }
            }
            else if (var.Id.Contains(agent.Mib["acSysLicenseServerPort"].Oid))
            {
                if (bCheckOnly)
                {
                    errCode = 2;
                    // A value that is not a Gauge leaves port null and throws on the next line,
                    // which ParseRequest's loop catches.
                    SimpleType.Gauge port = var.Value as SimpleType.Gauge;
                    licenseData.EmsPort = (int)port.Value;
                }
                else
                {
                    writeData = true;
                }
            }

            else if (var.Id.Contains(agent.Mib["acSysLicenseServerUsername"].Oid))
            {
                if (bCheckOnly)
                {
                    errCode = 4;
                    licenseData.UserName = var.Value.ToString();
                }
                else
                {
                    writeData = true;
                }
            }

            else if (var.Id.Contains(agent.Mib["acSysLicenseServerPassword"].Oid))
            {
                if (bCheckOnly)
                {
                    errCode = 8;
                    licenseData.Password = var.Value.ToString();
                }
                else
                {
                    writeData = true;
                }
            }
            else if (var.Id.Contains(agent.Mib["acSysLicenseServerEnable"].Oid))
            {
                if (bCheckOnly)
                {
                    errCode = 16;
                    SimpleType.Integer enable = var.Value as SimpleType.Integer;
                    licenseData.Enable = enable.Value;
                }
                else
                {
                    writeData = true;
                }
            }

            if (writeData)
            {
                SnmpMibValues.SetMibValue(agent, var.Definition.Name, var.Value);
            }

            return errCode;
        }

        private int SetTypeRequest()
        {
            return ErrorCodes.Success;
        }
        private int SetLicense()
        {
            return ErrorCodes.Success;
        }




    }
    
}
