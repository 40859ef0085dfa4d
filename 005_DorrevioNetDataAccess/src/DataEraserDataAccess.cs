/*
 * Lists backup agents that are due for erasure, and marks agents deleted while removing the
 * backups of each of their backup configurations. All of this sits behind one gate: the current
 * login ticket's user name must equal the configured portal default domain user name, and that
 * user must hold the required feature. When the gate fails, each public method throws a logged
 * authorization exception before it touches any data. Both listing methods read an integer day
 * count from settings, pass it to a stored procedure on "Core", and map the rows through
 * PopulateAgent.
 */
using log4net;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Dorrevio.Net.DataAccess
{
    public class DataEraserDataAccess
    {
        /// <summary>
        /// Used only when the request for containers to erase is refused, to log a warning that
        /// names the user.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DataEraserDataAccess));

        public void UpdateAgentAsDeleted(MachineAgent agent, string LUB)
        {
            using (var scope = new ScopeLog())
            {
                bool isUserAuthorized = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                // Both sides are upper-cased before comparing, so "admin" and "ADMIN" match. A
                // name that differs leaves isUserAuthorized false, and the feature lookup is never
                // made.
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.PortalDefaultDomainUserName.ToString()].ToUpper())
                {
                    isUserAuthorized = authorizationDataAccess.HasFeatureAccess(FEATURE.DATA_ERASER_UPDATE_CONTAINER_DATA, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }
                if (isUserAuthorized)
                {
                    // The agent is updated first, then backups are removed one configuration at a
                    // time in list order. An exception from any of these calls propagates
                    // unhandled, after the steps before it have already run.
                    MachineAgentDataAccess.UpdateAgentAsWinService(agent);

                    //delete all backups associated with this agent
                    BackupDataAccess backupDataAccess = new BackupDataAccess();
                    List<BackupConfigurationSystem> result = backupDataAccess.GetBackupConfigurationNamesForMachineAgentID(agent.ID);
                    foreach (var item in result)
                    {
                        backupDataAccess.DeleteAllBackupsForBackupConfiguration(item.ID, LUB);
                    }
                }
                else
                {
                    // The new exception is handed to LogException, and whatever that returns is
                    // thrown, so nothing is updated or deleted when the check fails.
                    var ex = new DorrevioDirectObjectReferenceException();
                    throw DorrevioException.LogException("Unauthorized to update machine agent after erasing containers", ERROR_CODE.AUTHORIZATION_EXCEPTION, ERROR_SEVERITY.ERROR, ex);
                }
            }
        }

        /// <summary>
        /// Uses the same gate, feature and steps as UpdateAgentAsDeleted, but takes a DeletedAgent
        /// such as those PopulateAgent builds for the two listing methods.
        /// </summary>
        public void UpdateAgentAsDataDeleted(DeletedAgent agent, string LUB)
        {
            using (var scope = new ScopeLog())
            {
                bool isUserAuthorized = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.PortalDefaultDomainUserName.ToString()].ToUpper())
                {
                    // Checks the update feature, the same one GetInactiveAgents checks; only
                    // GetMachineAgentsMarkedForDataDeletion checks the erase feature.
                    isUserAuthorized = authorizationDataAccess.HasFeatureAccess(FEATURE.DATA_ERASER_UPDATE_CONTAINER_DATA, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }
                if (isUserAuthorized)
                {
                    MachineAgentDataAccess.UpdateAgentAsWinService(agent);

                    BackupDataAccess backupDataAccess = new BackupDataAccess();
                    List<BackupConfigurationSystem> result = backupDataAccess.GetBackupConfigurationNamesForMachineAgentID(agent.ID);
                    foreach (var item in result)
                    {
                        backupDataAccess.DeleteAllBackupsForBackupConfiguration(item.ID, LUB);
                    }
                }
                else
                {
                    var ex = new DorrevioDirectObjectReferenceException();
                    throw DorrevioException.LogException("Unauthorized to update machine agent after erasing containers", ERROR_CODE.AUTHORIZATION_EXCEPTION, ERROR_SEVERITY.ERROR, ex);
                }
            }
        }

        public List<DeletedAgent> GetInactiveAgents()
        {
            using (var scope = new ScopeLog())
            {
                bool isUserAuthorized = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.PortalDefaultDomainUserName.ToString()].ToUpper())
                {
                    isUserAuthorized = authorizationDataAccess.HasFeatureAccess(FEATURE.DATA_ERASER_UPDATE_CONTAINER_DATA, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }
                if (isUserAuthorized)
                {
                    List<DeletedAgent> deletedAgents = new List<DeletedAgent>();
                    // The threshold is read from settings on every call. Convert.ToInt32 turns
                    // "30" into 30, turns a null value into 0, and throws FormatException for text
                    // that is not an integer.
                    int days = Convert.ToInt32(AppSetting.Settings[WEBSITE_SETTING.DATA_ERASER_DAYS_MACHINE_AGENT_INACTIVE.ToString()]);
                    using (var sqlHelper = new SqlHelper("Core"))
                    {
                        var reader = sqlHelper.ExecuteReader("[spGetInactiveAgentsToDelete]", days);

                        deletedAgents = PopulateAgent(reader);

                        // PopulateAgent has already read every row and closed the reader before
                        // this return disposes the helper.
                        return deletedAgents;
                    }
                }
                else
                {
                    var ex = new DorrevioDirectObjectReferenceException();
                    throw DorrevioException.LogException("Unauthorized to get machine agents to delete", ERROR_CODE.AUTHORIZATION_EXCEPTION, ERROR_SEVERITY.ERROR, ex);
                }
            }
        }

        /// <summary>
        /// Populates the agent.
        /// </summary>
        private List<DeletedAgent> PopulateAgent(SqlDataReader dr)
        {
            // Builds one DeletedAgent per row, in row order, and closes the reader once the rows
            // run out, so the caller must not read from it afterwards; a result with no rows gives
            // an empty list.
            List<DeletedAgent> deletedAgents = new List<DeletedAgent>
            {
            };
            while (dr.Read())
            {
                // Column values are converted directly. A DBNull in a numeric, boolean or date
                // column other than the three tested here makes Convert throw
                // InvalidCastException, while a DBNull in a text column becomes an empty string.
                // The exponent column's text is parsed as a base-10 integer, so "17" gives 17.
                DeletedAgent agent = new DeletedAgent
                {
                    ID = Convert.ToInt32(dr["machine_agent_id"]),
                    MachineName = dr["machine_name"].ToString(),
                    AgentKey = dr["agent_key"].ToString(),
                    VaultGuid = dr["vault_guid"].ToString(),
                    Architecture = dr["architecture"].ToString(),
                    OS = dr["OS"].ToString(),
                    OSVersion = dr["OS_version"].ToString(),
                    IsDeleted = Convert.ToBoolean(dr["is_deleted"]),
                    PublicKey = new RSAPublicKey
                    {
                        ModulusHex = dr["public_key_mod"].ToString(),
                        ExponentHex = Convert.ToInt32(dr["public_key_exp"].ToString())
                    },
                    IsEncrypted = Convert.ToBoolean(dr["is_encrypted"]),
                    EncryptedPassword = dr["encrypted_password"].ToString(),
                    IsDisabled = Convert.ToBoolean(dr["is_disabled"]),
                    IsCloudDataDeleted = Convert.ToBoolean(dr["is_data_deleted"]),
                    UseServiceNet = Convert.ToBoolean(dr["use_servicenet"]),
                    LUB = dr["LUB"].ToString(),
                    LUD = Convert.ToDateTime(dr["LUD"]),
                    ContainerName = dr["container_name"].ToString(),
                    Datacenter = dr["datacenter"] != DBNull.Value ? dr["datacenter"].ToString() : String.Empty,
                    DeletedDateUTC = dr["date_deleted"] != DBNull.Value ? Convert.ToDateTime(dr["date_deleted"]) : (DateTime?)null,
                    DisabledDateUTC = dr["date_disabled"] != DBNull.Value ? Convert.ToDateTime(dr["date_disabled"]) : (DateTime?)null
                };
                // A null or empty column leaves StorageLocation null. Otherwise the text is
                // matched to a StorageLocation member name ignoring case, and text that matches no
                // member makes Enum.Parse throw ArgumentException.
                if (string.IsNullOrEmpty(dr["storage_location"].ToString()))
                {
                    agent.StorageLocation = null;
                }
                else
                {
                    agent.StorageLocation = (StorageLocation)Enum.Parse(typeof(StorageLocation), dr["storage_location"].ToString(), true);
                }
                agent.DomainUserNameId = Convert.ToInt32(dr["domain_username_id"]);
                agent.UserName = dr["username"].ToString();
                agent.CloudAccountId = Convert.ToInt32(dr["cloud_account_id"]);
                deletedAgents.Add(agent);
            }
            // This runs only after every row has been read, so an exception while mapping a row
            // skips the Close here.
            dr.Close();
            return deletedAgents;
        }

        public List<DeletedAgent> GetMachineAgentsMarkedForDataDeletion()
        {
            using (var scope = new ScopeLog())
            {
                bool isUserAuthorized = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.PortalDefaultDomainUserName.ToString()].ToUpper())
                {
                    isUserAuthorized = authorizationDataAccess.HasFeatureAccess(FEATURE.DATA_ERASER_ERASE_CONTAINER_DATA, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }
                if (isUserAuthorized)
                {
                    // Uses a different day setting and a different procedure from
                    // GetInactiveAgents, with the same conversion rules for the setting's value.
                    int days = Convert.ToInt32(AppSetting.Settings[WEBSITE_SETTING.DATA_ERASER_DAYS_MACHINE_AGENT_INACTIVE_POST_DELETE.ToString()]);
                    List<DeletedAgent> deletedAgents = new List<DeletedAgent>();
                    using (var sqlHelper = new SqlHelper("Core"))
                    {
                        var reader = sqlHelper.ExecuteReader("[spGetContainersToErase]", days);

                        deletedAgents = PopulateAgent(reader);

                        return deletedAgents;
                    }
                }
                else
                {
                    // Only this refusal also writes a warning with the upper-cased user name
                    // before the exception is logged and thrown.
                    log.Warn("Unauthorized to get Containers to erase => UserName:  " + LoginTicketDataAccess.GetCurrent().Username.ToUpper());
                    var ex = new DorrevioDirectObjectReferenceException();
                    throw DorrevioException.LogException("Unauthorized to get Containers to erase", ERROR_CODE.AUTHORIZATION_EXCEPTION, ERROR_SEVERITY.ERROR, ex);
                }
            }
        }
    }
}
