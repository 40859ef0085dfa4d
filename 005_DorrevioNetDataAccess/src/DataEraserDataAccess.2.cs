/*
 * Serves a service account that erases machine agents. Two update methods pass an agent to
 * MachineAgentDataAccess and then delete all backups under each of its backup configurations. Two
 * query methods fetch agents for deletion by passing a day count read from settings to a stored
 * procedure, and both map the rows through PopulateAgent. Every public method first checks the
 * current login ticket: its username must equal the configured website username, compared after
 * upper-casing both, and the user's domain must then hold a feature; otherwise the exception
 * returned by DorrevioException.LogException is thrown.
 */
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.DorrevioSystem;
using log4net;
using log4net.Repository.Hierarchy;
using System.Security.Cryptography;
using System.Net.Mail;

namespace Dorrevio.Net.DataAccess
{
    public class DataEraserDataAccess
    {
        /// <summary>
        /// Used only by GetMachineAgentsMarkedForDataDeletion, to warn about a refused caller.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof (DataEraserDataAccess));

        public void UpdateAgentAsDeleted(MachineAgent agent, string LUB)
        {
            //update machine agent as disabled and data delete. 
            //core agent will look for this and proceed to delete the agent. 
            //these machine agents will no show up to future scheduled backups and will not allow backups
            using (ScopeLog scopelog = new ScopeLog())
            {
                // Stays false unless the username matches, so a different user is refused without
                // the feature lookup.
                bool isAllowed = false;

                AuthorizationDataAccess authDa = new AuthorizationDataAccess();

                //only WINDOWS Service can call update the choosen settings
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.WEBSITE_USERNAME.ToString()].ToUpper())
                {
                    // The feature is checked against the ticket's UserDomainID, not the username.
                    isAllowed = authDa.HasFeatureAccess(FEATURE.IS_WIN_SERVICE, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }

                if (isAllowed)
                {
                    MachineAgentDataAccess.UpdateAgentAsWinService(agent);
                    /*All backup configuration will be set to inactive so that the monitoring service
                     * will not look for expected backups on this set of profiles.
                     * they have already been deleted
                     */ 

                    BackupDataAccess backuphDa = new BackupDataAccess();
                    // An empty list means no backups are deleted, though the agent update above
                    // has already run.
                    List<BackupConfigurationSystem> backupConfigurationNames = backuphDa.GetBackupConfigurationNamesForMachineAgentID(agent.ID);

                    foreach (BackupConfigurationSystem backupConfig in backupConfigurationNames)
                    {
                        // Each deletion is recorded under LUB; if one throws, configurations
                        // handled earlier stay deleted, since nothing in this method rolls them
                        // back.
                        backuphDa.DeleteAllBackupsForBackupConfiguration(backupConfig.ID, LUB);
                    }


                }
                else
                {
                    // The exception thrown is the one LogException returns after logging it.
                    throw DorrevioException.LogException("Unauthorized to update machine agent after erasing containers", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException());
                }
            }
        }

        /// <summary>
        /// Runs the same authorization, agent update and backup deletion as UpdateAgentAsDeleted,
        /// but takes a DeletedAgent.
        /// </summary>
        public void UpdateAgentAsDataDeleted(DeletedAgent agent, string LUB)
        {
            //update machine agent as disabled and data delete. 
            //core agent will look for this and proceed to delete the agent. 
            //these machine agents will no show up to future scheduled backups and will not allow backups
            using (ScopeLog scopelog = new ScopeLog())
            {
                bool isAllowed = false;

                AuthorizationDataAccess authDa = new AuthorizationDataAccess();

                //only WINDOWS Service can call update the choosen settings
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.WEBSITE_USERNAME.ToString()].ToUpper())
                {
                    isAllowed = authDa.HasFeatureAccess(FEATURE.IS_WIN_SERVICE, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }

                if (isAllowed)
                {
                    MachineAgentDataAccess.UpdateAgentAsWinService(agent);
                    /*All backup configuration will be set to inactive so that the monitoring service
                     * will not look for expected backups on this set of profiles.
                     * they have already been deleted
                     */

                    BackupDataAccess backuphDa = new BackupDataAccess();
                    List<BackupConfigurationSystem> backupConfigurationNames = backuphDa.GetBackupConfigurationNamesForMachineAgentID(agent.ID);

                    foreach (BackupConfigurationSystem backupConfig in backupConfigurationNames)
                    {
                        backuphDa.DeleteAllBackupsForBackupConfiguration(backupConfig.ID, LUB);
                    }


                }
                else
                {
                    throw DorrevioException.LogException("Unauthorized to update machine agent after erasing containers", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException());
                }
            }
        }

        public List<DeletedAgent> GetInactiveAgents()
        {
            using (ScopeLog scopelog = new ScopeLog())
            {
                bool isAllowed = false;

                AuthorizationDataAccess authDa = new AuthorizationDataAccess();

                //only WINDOWS Service can call update the choosen settings
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.WEBSITE_USERNAME.ToString()].ToUpper())
                {
                    isAllowed = authDa.HasFeatureAccess(FEATURE.IS_WIN_SERVICE, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }

                if (isAllowed)
                {
                    // A non-numeric setting throws FormatException before any query runs.
                    int numDaysInactive = Convert.ToInt32(AppSetting.Settings[WEBSITE_SETTING.DAYS_INACTIVE_AGENT_SETTINGS_DELETE.ToString()]);

                    using (SqlHelper sqlHelper = new SqlHelper("Core"))
                    {
                        SqlDataReader dr = sqlHelper.ExecuteReader("[spGetInactiveAgentsToDelete]", new Object[] { numDaysInactive });
                        // Returning inside the using still disposes SqlHelper, and PopulateAgent
                        // has read and closed the reader by then.
                        return PopulateAgent(dr);
                    }
                }
                else
                {
                    throw DorrevioException.LogException("Unauthorized to get machine agents to delete", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException());
                }
            }

        }

        /// <summary>
        /// Maps every row of the reader into a DeletedAgent and closes the reader, so callers must
        /// not read from it afterward.
        /// </summary>
        private List<DeletedAgent> PopulateAgent(SqlDataReader dr)
        {

            List<DeletedAgent> agents = new List<DeletedAgent>();

            //all columns must be initialized
            while (dr.Read())
            {
                DeletedAgent m = new DeletedAgent();

                // Integer and boolean columns must be non-null: Convert.ToInt32 or
                // Convert.ToBoolean on DBNull throws InvalidCastException.
                m.ID = System.Convert.ToInt32((dr["machine_agent_id"]));
                m.MachineName = dr["machine_name"].ToString();
                m.AgentKey = dr["agent_key"].ToString();
                m.VaultGuid = dr["vault_guid"].ToString();
                m.Architecture = dr["architecture"].ToString();
                m.OS = dr["OS"].ToString();
                m.OSVersion = dr["OS_version"].ToString();
                m.IsDeleted = System.Convert.ToBoolean(dr["is_deleted"]);
                // A NULL date_deleted becomes a null DeletedDateUTC rather than DateTime.MinValue.
                m.DeletedDateUTC = (dr["date_deleted"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr["date_deleted"]));
                m.PublicKey = new RSAPublicKey();
                m.PublicKey.ModulusHex =  dr["public_key_mod"].ToString();
                // The column text is parsed as a base-10 integer, so "65537" gives 65537 and text
                // with letters in it throws FormatException.
                m.PublicKey.ExponentHex =  System.Convert.ToInt32(dr["public_key_exp"].ToString());
                m.IsEncrypted = Convert.ToBoolean(dr["is_encrypted"]);
                m.EncryptedPassword = dr["encrypted_password"].ToString();
                m.IsDisabled = Convert.ToBoolean(dr["is_disabled"]);
                m.DisabledDateUTC = (dr["date_disabled"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr["date_disabled"]));
                m.IsCloudDataDeleted = Convert.ToBoolean(dr["is_data_deleted"]);
                m.UseServiceNet = Convert.ToBoolean(dr["use_servicenet"]);
                // DBNull.ToString() is empty, so a NULL or an empty storage_location both leave
                // StorageLocation null.
                if (string.IsNullOrEmpty(dr["storage_location"].ToString()))
                {
                    m.StorageLocation = null;
                }
                else
                {
                    // Parsing ignores case, so "azure" and "AZURE" map to the same member; text
                    // that names no member throws ArgumentException.
                    m.StorageLocation = (StorageLocation)Enum.Parse(typeof(StorageLocation), dr["storage_location"].ToString(), true);
                }
                // Base
                m.LUB = dr["LUB"].ToString();
                // LUD must be non-null; Convert.ToDateTime on DBNull throws.
                m.LUD = System.Convert.ToDateTime(dr["LUD"]);
                // external API
                m.ContainerName = dr["container_name"].ToString();
                if (dr["datacenter"] == DBNull.Value)
                {
                    m.Datacenter = string.Empty; 
                }
                else
                {
                    m.Datacenter = dr["datacenter"].ToString();
                }

                m.DomainUserNameId = Convert.ToInt32(dr["domain_username_id"]);
                m.UserName = dr["username"].ToString();

                m.CloudAccountId = System.Convert.ToInt32((dr["cloud_account_id"]));
                agents.Add(m);
            }
            // The reader is closed only after every row is mapped.
            dr.Close();
            return agents;
        }

                /// <summary>
                /// Differs from GetInactiveAgents in requiring ERASE_AGENTS instead of
                /// IS_WIN_SERVICE, in reading NUM_DAYS_MARKED_FOR_DELETE, in calling
                /// spGetContainersToErase, and in logging a warning before refusing.
                /// </summary>
                public List<DeletedAgent> GetMachineAgentsMarkedForDataDeletion()
        {
            using (ScopeLog scopelog = new ScopeLog())
            {
                bool isAllowed = false;

                AuthorizationDataAccess authDa = new AuthorizationDataAccess();

                //only WINDOWS Service can call update the choosen settings
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.WEBSITE_USERNAME.ToString()].ToUpper() )
                {
                    isAllowed = authDa.HasFeatureAccess(FEATURE.ERASE_AGENTS, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }

                if (isAllowed)
                {
                    // A non-numeric setting throws FormatException before the database is opened.
                    int numDays = System.Convert.ToInt32(AppSetting.Settings[WEBSITE_SETTING.NUM_DAYS_MARKED_FOR_DELETE.ToString()]);

                    using (SqlHelper sqlHelper = new SqlHelper("Core"))
                    {
                        SqlDataReader dr = sqlHelper.ExecuteReader("[spGetContainersToErase]", new Object[] { numDays });
                        return PopulateAgent(dr);
                    }
                        
                }
                else
                {
                    // The warning records the refused username in upper case.
                    log.Warn("Unauthorized to get Containers to erase => UserName:  " + LoginTicketDataAccess.GetCurrent().Username.ToUpper());
                    throw DorrevioException.LogException("Unauthorized to get Containers to erase", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException());
                }
            }
        }
    }
}
