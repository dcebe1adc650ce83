using System;
using System.Collections.Generic;
using System.Linq;
using MainAgent.Model.DBObjects;
using NLog;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using RestModel.Model;
using System.Data.Entity;
using MainAgent.Model.Rest;
using MainAgent.Config;

namespace MainAgent.SQLiteDBAccessLayer
{
    public class DBUtils
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        #region SystemComponents DB methods

        /// <summary>
        /// Adds component to the DB.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public static int AddSystemComponent(SystemComponents component)
        {
            int result = ErrorCodes.Success;

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    db.Components.Add(component);
                    db.SaveChanges();
                    log.Debug("DBUtils: New component was added to the DB with id={0}", component.id);
                }
            }
            catch (System.Exception ex)
            {
                result = ErrorCodes.DBFailure;
                log.Error(ex, "DBUtils: Failed to add component to the DB.\n\tComponent: {0}", JsonConvert.SerializeObject(component));
            }

            return result;
        }

        /// <summary>
        /// Removes SystemComponent with specified 'fqdn'.
        /// </summary>
        /// <param name="fqdn"></param>
        /// <returns></returns>
        public static int RemoveSystemComponent(string fqdn)
        {
            int result = ErrorCodes.Success;

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    SystemComponents component = db.Components.Where(c => c.fqdn.Equals(fqdn)).FirstOrDefault();

                    if (component == null)
                    {
                        result = ErrorCodes.NotFound;
                        log.Warn("DBUtils: SystemComponents with fqdn={0} can't be deleted as it doesn't exist in the DB", fqdn);
                    }
                    else
                    {
                        db.Components.Remove(component);
                        db.SaveChanges();
                        log.Info("DBUtils: SystemComponents with fqdn={0} deleted", fqdn);
                    }
                }
            }
            catch (System.Exception ex)
            {
                result = ErrorCodes.DBFailure;
                log.Error(ex, "DBUtils: Failed to add component to the DB.\n\tComponent: {0}", fqdn);
            }

            return result;
        }
        
        /// <summary>
        /// Gets all SystemComponents.
        /// </summary>
        /// <returns></returns>
        public static List<SystemComponents> GetAllSystemComponents()
        {
            List<SystemComponents> components = new List<SystemComponents>();

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    components = db.Components.ToList();
                }
            }
            catch (System.Exception ex)
            {
                log.Error(ex, "DBUtils: Failed to get all components from the DB.");
            }

            return components;
        }
        
        /// <summary>
        /// Gets the SystemComponent with specified 'fqdn'.
        /// </summary>
        /// <param name="fqdn"></param>
        /// <returns></returns>
        public static SystemComponents GetComponentByFqdn(string fqdn)
        {

            SystemComponents ret = null;
            try
            {
                using (var db = new MainAgentDbContext())
                {
                    ret = db.Components.Where(c => c.fqdn.Equals(fqdn)).FirstOrDefault();
                }
            }
            catch (System.Exception ex)
            {
                log.Error(ex, "DBUtils: Failed to get component with fqdn='{0}' from the DB.", fqdn);
            }

            return ret;
        }

        /// <summary>
        /// Updates SystemComponent in the DB.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public static int UpdateComponent(SystemComponents component)
        {
            int result = ErrorCodes.Success;

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    db.Entry(component).State = EntityState.Modified;
                    db.SaveChanges();
                    log.Debug("DBUtils: component with fqdn '{0}' was updated in the DB", component.fqdn);
                }
            }
            catch (Exception ex)
            {
                result = ErrorCodes.InvalidFormat;
                log.Error(ex, "DBUtils: Failed to update component with fqdn '{0}'", component.fqdn);
                throw new ExternalException("Failed to update component with fqdn '" + component.fqdn + "'", result);
            }

            return result;
        }

        /// <summary>
        /// Updates the status of SystemComponents with specified 'fqdn'.
        /// </summary>
        /// <param name="fqdn"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public static int UpdateComponentStatusByFqdn(string fqdn, ESeverityType status)
        {
            int result = ErrorCodes.Success;

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    SystemComponents component = db.Components.Where(c => c.fqdn.Equals(fqdn)).FirstOrDefault();

                    if (component != null)
                    {
                        component.status = status;
                        db.SaveChanges();
                        log.Debug("DBUtils: The status of component with fqdn '{0}' was updated in the DB", fqdn);
                    }
                    else
                    {
                        log.Warn("DBUtils: component with fqdn '{0}' wasn't found in the DB", fqdn);
                    }
                }
            }
            catch (System.Exception ex)
            {
                result = ErrorCodes.DBFailure;
                log.Error(ex, "DBUtils: Failed to update the status of component with fqdn '{0}'", fqdn);
            }

            return result;
        }

        /// <summary>
        /// Checks whether the components table in the DB is empty
        /// </summary>
        /// <returns></returns>
        public static bool IsComponentEmpty()
        {
            bool isEmpty = false;

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    if (!db.Components.Any())
                    {
                        isEmpty = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Error(ex, "DBUtils: Failed to check whether component table is empty");
            }

            return isEmpty;
        }

        /// <summary>
        /// Removes all SystemComponents from the DB.
        /// </summary>
        /// <returns></returns>
        public static int RemoveAllSystemComponents()
        {
            int result = ErrorCodes.Success;

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    db.Components.RemoveRange(db.Components);
                    db.SaveChanges();
                    log.Info("DBUtils: SystemComponents table is cleared");
                }
            }
            catch (System.Exception ex)
            {
                result = ErrorCodes.DBFailure;
                log.Error(ex, "DBUtils: Failed to clear the SystemComponents table");
            }

            return result;
        }

        #endregion

        #region Settings DB methods

        /// <summary>
        /// Adds setting to the DB.
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public static int AddSetting(Settings setting)
        {
            int result = ErrorCodes.Success;

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    db.Settings.Add(setting);
                    db.SaveChanges();
                    log.Debug("DBUtils: New setting was added to the DB: name='{0}' value='{1}'", setting.name, setting.value);
                }
            }
            catch (Exception ex)
            {
                result = ErrorCodes.DBFailure;
                log.Error(ex, "DBUtils: Failed to add setting to the DB.\n\tsetting: {0}", JsonConvert.SerializeObject(setting));
            }

            return result;
        }

        /// <summary>
        /// Gets all settings by type from the DB.
        /// </summary>
        /// <returns></returns>
        public static List<Settings> GetSettingsByType(SettingType type)
        {
            List<Settings> settings = new List<Settings>();

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    settings = db.Settings.Where(s => s.type == type).ToList();
                }
            }
            catch (System.Exception ex)
            {
                log.Error(ex, "DBUtils: Failed to get all Settings with type={0} from the DB.", type);
            }

            return settings;
        }


        public static string GetSettingByName(string name)
        {
            string ret = "";
            try
            {
                using (var db = new MainAgentDbContext())
                {
                    Settings setting = db.Settings.Where(s => s.name.Equals(name)).FirstOrDefault();
                    if (setting != null)
                    {
                        ret = setting.value;
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Error(ex, "DBUtils: Failed to get setting with name='{0}' from the DB.", name);
            }

            return ret;
        }
        #region Setting SetValue functions

        public static int UpdateSettingValueByName(string value, string name)
        {
            int result = ErrorCodes.Success;

            try
            {
                using (var db = new MainAgentDbContext())
                {
                    Settings setting = db.Settings.Where(c => c.name.Equals(name)).FirstOrDefault();

                    if (setting != null)
                    {
                        setting.value = value;
                        db.SaveChanges();
                        log.Debug("DBUtils: The value of setting '{0}' was updated in the DB", name);
                    }
                    else
                    {
                        result = ErrorCodes.DBFailure;
                    }
                }
            }
            catch (System.Exception ex)
            {
                result = ErrorCodes.DBFailure;
                log.Error(ex, "DBUtils: Failed to update the value of setting '{0}'", name);
            }

            return result;
        }
        #endregion
        #endregion
    }
}
