/*
 * Reads and writes machine agent records and their log upload requests through stored procedures
 * on the Core SQL connection. A typical public method first decides whether the current login
 * ticket may act, by entity access on the agent or user domain, feature access, or matching the
 * ticket username against a configured service username. It then opens a SqlHelper and runs one
 * procedure. Row results are mapped by PopulateMachineAgent, which the list and single-agent
 * readers share. The NoAuth and Details readers skip authorization and are wrapped by checked
 * variants. Registration grants entity access on the new agent ID, and successful deletion revokes
 * it.
 */
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Settings;
using System.Data.SqlClient;
using Dorrevio.Net.Models;
using System;
using System.Collections.Generic;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Core.Security.LoginTicket;
using log4net;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// Nearly all members are static and keep no instance state, so each call opens its own
    /// SqlHelper and re-reads the current login ticket. UpdateActive is the one instance method.
    /// </summary>
    public class MachineAgentDataAccess : IMachineAgentDataAccess
    {
        /// <summary>
        /// Shared log4net logger; only the FG2NG migration method writes to it, while the other
        /// failures are reported through DorrevioException.LogException.
        /// </summary>
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(MachineAgentDataAccess));

        /// <summary>
        /// spUpdateMachineAgent2
        /// </summary>
        /// <param name="machineAgent"></param>
        /// <returns></returns>
        public static bool UpdateAgent(MachineAgent machineAgent)
        {
            using (var scopeLog = new ScopeLog())
            {
                // The domain ID is captured before the access check so that the same value is
                // passed to the unchecked overload that does the write.
                int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
                var userHasAccess = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

                // Both sides are upper-cased, so the match with the configured connecting username
                // ignores case. That service account is judged by feature access for its own
                // domain, while any other user needs CREATE access on this specific agent ID.
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.CONNECTING_DOMAIN_USERNAME.ToString()].ToUpper())
                {
                    userHasAccess = authorizationDataAccess.HasFeatureAccess(FEATURE.DORREVIO_AGENT_SERVER, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }
                else
                {
                    userHasAccess = authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, machineAgent.ID, ENTITY_ACCESS_TYPE.CREATE);
                }

                if (userHasAccess)
                {
                    // The audit name is written onto the caller's object before the write, so the
                    // caller sees the updated LUB after the call returns.
                    machineAgent.LUB = LoginTicketDataAccess.GetCurrent().AuditName;

                    // Control passes to the overload without checks, which is why all
                    // authorization has to happen here first.
                    return UpdateAgent(machineAgent, userDomainId);
                }
                

                // Reached only when neither access path granted rights; LogException builds the
                // exception and this line throws it.
                throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// spUpdateMachineAgent2
        /// </summary>
        /// <param name="machineAgent"></param>
        /// <param name="userDomainID"></param>
        /// <returns></returns>
        public static bool UpdateAgent(MachineAgent machineAgent, int userDomainID)
        {
            try
            {
                using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                {
                    // Arguments are positional and must stay in the procedure's parameter order.
                    // The scalar result is ignored. A null PublicKey fails here inside the try,
                    // and the catch then reports it as a database error.
                    helper.ExecuteScalar("spUpdateMachineAgent2",
                                                userDomainID,
                                                machineAgent.ID,
                                                machineAgent.MachineName,
                                                machineAgent.AgentKey,
                                                machineAgent.VaultGuid,
                                                machineAgent.Architecture,
                                                machineAgent.OS,
                                                machineAgent.OSVersion,
                                                machineAgent.AgentVersion,
                                                machineAgent.PublicKey.ModulusHex,
                                                machineAgent.PublicKey.ExponentHex,
                                                machineAgent.IsEncrypted,
                                                "", //encryptedpassword
                                                machineAgent.IsDisabled,
                                                machineAgent.IsDeleted,
                                                machineAgent.IsCloudDataDeleted,
                                                machineAgent.UseServiceNet,
                                                machineAgent.UseFailoverUri,
                                                machineAgent.ContainerName,
                                                machineAgent.Datacenter,
                                                machineAgent.StorageProvider,
                                                machineAgent.StorageLocation,
                                                machineAgent.StorageLocationBaseUrl,
                                                machineAgent.HostServerIpAddresses,
                                                machineAgent.LUB,
                                                machineAgent.HostServerId,
                                                machineAgent.HostServerType,
                                                machineAgent.CloudAccountId);
                }

                // The method either returns true or throws, so false is never returned.
                return true;
            }
            catch (Exception e)
            {
                // Every exception from the procedure call, including argument access failures, is
                // wrapped with DATABASE_ERROR and Critical severity.
                throw DorrevioException.LogException("Error Updating the Agent", ERROR_CODE.DATABASE_ERROR, ERROR_SEVERITY.Critical, e);
            }
        }

        /// <summary>
        /// Register an agent for a given user
        /// spAddAgent
        /// </summary>
        /// <param name="machineAgent"></param>
        public static MachineAgent RegisterAgent(MachineAgent machineAgent)
        {
            // The agent is registered under the caller's own domain, taken from the login ticket
            // rather than from the passed agent.
            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            // Registration needs CREATE access on the user domain rather than on an agent, because
            // the agent has no ID yet.
            if (authorizationDataAccess.HasEntityAccess(ENTITY.USER_DOMAIN, userDomainId, ENTITY_ACCESS_TYPE.CREATE))
            {
                try
                {
                    // A new agent always starts undeleted, whatever the caller set.
                    machineAgent.IsDeleted = false;
                    machineAgent.LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                    int machineAgentId;
                    using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                    {
                        // spAddAgent takes the exponent before the modulus, which is the opposite
                        // of the update procedures, so positions must match this procedure
                        // specifically. The scalar's Value becomes the new agent ID. If it has no
                        // value, the access throws and is wrapped as a registration error.
                        machineAgentId = helper.ExecuteScalar("spAddAgent",
                                                userDomainId,
                                                machineAgent.MachineName,
                                                machineAgent.HashedAgentKey,
                                                machineAgent.VaultGuid,
                                                machineAgent.Architecture,
                                                machineAgent.OS,
                                                machineAgent.OSVersion,
                                                machineAgent.IsDeleted,
                                                machineAgent.PublicKey.ExponentHex,
                                                machineAgent.PublicKey.ModulusHex,
                                                machineAgent.UseServiceNet,
                                                machineAgent.PublicIPAddress,
                                                (int)machineAgent.Flavor,
                                                machineAgent.Datacenter,
                                                (int)machineAgent.HostServerType,
                                                machineAgent.HostServerId,
                                                machineAgent.HostServerHostId,
                                                machineAgent.HostServerIpAddresses,
                                                machineAgent.LUB).Value;
                    }
                    
                    // Access is granted immediately after the insert so that later entity-checked
                    // calls on this ID pass for the caller. If the grant throws, the row already
                    // exists but the error is still reported as a registration failure.
                    authorizationDataAccess.GrantEntityAccess(ENTITY.DORREVIO_AGENT, machineAgentId);
                    
                    // The ID is copied back onto the caller's object only after the grant has
                    // succeeded.
                    machineAgent.ID = machineAgentId;
                    return machineAgent;
                }
                catch (Exception e)
                {
                    throw DorrevioException.LogException("Error registering the Agent", ERROR_CODE.DATABASE_ERROR, Dorrevio.Net.Utility.ERROR_SEVERITY.Critical, e);
                }
            }
            // Reached only when the caller lacks CREATE access on its own user domain.
            throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
        }

        public static bool UpdateAgentAsWinService(MachineAgent machineAgent)
        {
            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var userHasAccess = false;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            // Only the configured connecting username can get access here, and there is no
            // entity-access fallback. Any other caller always ends at the Unauthorized throw.
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.CONNECTING_DOMAIN_USERNAME.ToString()].ToUpper())
            {
                userHasAccess = authorizationDataAccess.HasFeatureAccess(FEATURE.DORREVIO_AGENT_SERVER, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }

            if (userHasAccess)
            {
                try
                {
                    machineAgent.LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                    // LUD and DeletedDateUTC are stamped from separate DateTime.UtcNow reads, and
                    // both are sent to the procedure.
                    machineAgent.LUD = DateTime.UtcNow;
                    machineAgent.DeletedDateUTC = DateTime.UtcNow;

                    using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                    {
                        // This procedure takes a shorter list than spUpdateMachineAgent2. It sends
                        // the agent's EncryptedPassword plus the timestamps set above, and the
                        // order must match the procedure.
                        helper.ExecuteScalar("[spUpdateMachineAgentAsWinService]",
                                                    userDomainId,
                                                    machineAgent.ID,
                                                    machineAgent.MachineName,
                                                    machineAgent.AgentKey,
                                                    machineAgent.VaultGuid,
                                                    machineAgent.Architecture,
                                                    machineAgent.OS,
                                                    machineAgent.OSVersion,
                                                    machineAgent.AgentVersion,
                                                    machineAgent.PublicKey.ModulusHex,
                                                    machineAgent.PublicKey.ExponentHex,
                                                    machineAgent.IsEncrypted,
                                                    machineAgent.EncryptedPassword,
                                                    machineAgent.IsDisabled,
                                                    machineAgent.IsDeleted,
                                                    machineAgent.IsCloudDataDeleted,
                                                    machineAgent.UseServiceNet,
                                                    machineAgent.LUB,
                                                    machineAgent.LUD,
                                                    machineAgent.DeletedDateUTC);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    throw DorrevioException.LogException("Error Updating the Agent", ERROR_CODE.DATABASE_ERROR, ERROR_SEVERITY.Critical, e);
                }
                finally
                {
                    // The finally block runs after both success and a wrapped failure, so entity
                    // access to this agent ID is revoked in either case.
                    authorizationDataAccess.RevokeEntityAccess(ENTITY.DORREVIO_AGENT, machineAgent.ID);
                }
            }

            throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
        }

        /// <summary>
        /// No authorization check is made. The agent ID and LUB come straight from the passed
        /// DeletedAgent, so the caller is responsible for access.
        /// </summary>
        public static bool UpdateAgentForInvalidUsers(DeletedAgent deleteAgent)
        {
            try
            {
                using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                {
                    helper.ExecuteScalar("[spUpdateMachineAgentForInvalidUsers]",
                                                deleteAgent.ID,
                                                deleteAgent.LUB);
                }

                return true;
            }
            catch (Exception e)
            {
                throw DorrevioException.LogException("Error Updating the Agent", ERROR_CODE.DATABASE_ERROR, ERROR_SEVERITY.Critical, e);
            }
        }

        /// <summary>
        /// Sets the encrpytion state of the agent.
        /// </summary>
        /// <param name="machineAgent"></param>
        public static void SetEncryptionSettings(MachineAgent machineAgent)
        {
            // Only the agent's ID, IsEncrypted and an audit name are written. Other fields on the
            // passed agent are ignored.
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            // CREATE access on the agent ID is the gate used for all agent modifications in this
            // class.
            if (authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, machineAgent.ID, ENTITY_ACCESS_TYPE.CREATE))
            {
                try
                {
                    machineAgent.LUB = LoginTicketDataAccess.GetCurrent().AuditName;

                    using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                    {
                        helper.ExecuteScalar("spUpdateEncryptionSettings"
                        , machineAgent.ID
                        , machineAgent.IsEncrypted
                        , machineAgent.LUB);
                    }
                }
                catch (Exception e)
                {
                    throw DorrevioException.LogException("Error setting the encryption settings for the agent", ERROR_CODE.DATABASE_ERROR, ERROR_SEVERITY.Critical, e);
                }
            }
            else
            {
                throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// spGetMachineAgentsForProject
        /// </summary>
        /// <param name="projectId"></param>
        /// <returns></returns>
        public static List<MachineAgent> GetMachineAgentsForProject(string projectId)
        {
            using (var scopeLog = new ScopeLog())
            {
                var isAuthenticated = false;
                var cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;
                // First path: the ticket's cloud account ID must be non-blank and equal the
                // project ID with ordinal, case-sensitive comparison. For example, account "123"
                // matches project "123" but not " 123".
                if (!string.IsNullOrWhiteSpace(cloudAccountId) && string.Equals(cloudAccountId, projectId, StringComparison.Ordinal))
                {
                    isAuthenticated = true;
                }
                else
                {
                    // Second path: the ticket username must match the configured API connecting
                    // username, ignoring case. No entity access is checked on this path.
                    isAuthenticated = LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.CLOUD_DOMAIN_API_CONNECTING_USERNAME.ToString()].ToUpper();
                }

                if (isAuthenticated)
                {
                    List<MachineAgent> machines = new List<MachineAgent>();

                    using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                    {
                        SqlDataReader dr;

                        dr = helper.ExecuteReader("spGetMachineAgentsForProject", projectId);
                        while (dr.Read())
                        {
                            // PopulateMachineAgent returns null for a row whose flavor_id is NULL,
                            // so the list can contain null entries.
                            machines.Add(MachineAgentDataAccess.PopulateMachineAgent(dr));
                        }
                        // The reader is closed before the helper is disposed. An exception from
                        // Read skips the close, and the exception is not wrapped.
                        dr.Close();
                    }

                    return machines;
                }

                throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
        }
        
        /// <summary>
        /// Performs no authorization; GetMachineAgent wraps it with the access check.
        /// </summary>
        public static MachineAgent GetMachineAgentNoAuth(string agentKey)
        {
            // A using declaration, so the helper is disposed when the method returns.
            using var helper = new SqlHelper(Constants.SqlSetting.Core.ToString());

            MachineAgent ma = null;
            var dr = helper.ExecuteReader("spGetMachineAgentByAgentKey", agentKey);
            // If several rows match, the last one wins. With no rows, or a NULL flavor_id, the
            // result is null.
            while (dr.Read())
            {
                ma = PopulateMachineAgent(dr);
            }
            dr.Close();

            return ma;
        }

        public static MachineAgent GetMachineAgent(string agentKey)
        {
            // The lookup happens before the access check, because the agent's numeric ID is needed
            // for the entity check.
            MachineAgent ma = GetMachineAgentNoAuth(agentKey);

            // A key that matches no agent returns null without any access check.
            if (ma != null)
            {
                var userHasAccess = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

                // A configured end-user username bypasses the entity check entirely, ignoring
                // case.
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.RAXCLOUD_END_USER.ToString()].ToUpper())
                {
                    userHasAccess = true;
                }
                else
                {
                    userHasAccess = authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, ma.ID, ENTITY_ACCESS_TYPE.CREATE);
                }

                if (!userHasAccess)
                {
                    throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
                }
            }

            return ma;
        }

        /// <summary>
        /// spGetMachineAgentByMachineId
        /// </summary>
        /// <param name="machineAgentId"></param>
        /// <returns></returns>
        public static MachineAgent GetMachineAgentByMachineIdNoAuth(int machineAgentId)
        {
            using (var scopeLog = new ScopeLog())
            {
                MachineAgent ma = null;
                using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                {
                    SqlDataReader dr = helper.ExecuteReader("[spGetMachineAgentByMachineId]", machineAgentId);
                    // If several rows match, the last row wins. No rows gives null.
                    while (dr.Read())
                    {
                        ma = PopulateMachineAgent(dr);
                    }
                    dr.Close();
                }

                return ma;
            }            
        }

        /// <summary>
        /// Performs no authorization; GetMachineAgentByServerId adds the entity check after calling
        /// it.
        /// </summary>
        public static MachineAgent GetMachineDetailsByServerId(string hostServerId)
        {
            MachineAgent ma = null;
            using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
            {
                var dr = helper.ExecuteReader("[spGetMachineAgentByServerId]", hostServerId);
                while (dr.Read())
                {
                    ma = PopulateMachineAgent(dr);
                }
                dr.Close();
            }

            return ma;
        }

        /// <summary>
        /// spGetMachineAgentByMachineId
        /// </summary>
        /// <param name="machineAgentId"></param>
        /// <returns></returns>
        public static MachineAgent GetMachineAgentByMachineId(int machineAgentId)
        {
            using (var scopeLog = new ScopeLog())
            {
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                
                // Unlike the key and server lookups, access is checked on the requested ID before
                // any read. Unauthorized callers therefore cannot tell whether the agent exists.
                if (authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, machineAgentId, ENTITY_ACCESS_TYPE.CREATE))
                {
                    return GetMachineAgentByMachineIdNoAuth(machineAgentId);
                }

                throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
        }

        public static MachineAgent GetMachineAgentByServerId(string hostServerId)
        {
            MachineAgent ma = null;
            // The lookup runs first so that the found agent's ID can be checked.
            ma = GetMachineDetailsByServerId(hostServerId);

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // A server ID with no agent returns null without an access check. A found agent
            // requires CREATE access on its ID.
            if (ma != null && !authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, ma.ID, ENTITY_ACCESS_TYPE.CREATE))
            {
                throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
            return ma;
        }

        /// <summary>
        /// Populates a machine agent from a stored procedure result
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="colPrefix"></param>
        /// <returns></returns>
        public static MachineAgent PopulateMachineAgent(SqlDataReader dr, string colPrefix = null)
        {
            if (colPrefix == null)
            {
                colPrefix = string.Empty;
            }
            // A NULL flavor_id makes the whole row map to null, so callers must expect null
            // results.
            if (dr[$"{colPrefix}flavor_id"] != DBNull.Value)
            {
                // The flavor column is converted through its string form to an int, then cast to
                // Flavor. MachineAgent.Create builds the instance from that flavor.
                MachineAgent ma = MachineAgent.Create((Flavor)Convert.ToInt32(dr[$"{colPrefix}flavor_id"].ToString()));
                // Convert.ToInt32, ToBoolean and ToDateTime throw on DBNull, so these columns must
                // be non-null whenever flavor_id is set.
                ma.ID = Convert.ToInt32(dr[$"{colPrefix}machine_agent_id"]);
                ma.UserDomainId = Convert.ToInt32(dr[$"{colPrefix}domain_username_id"]);
                ma.MachineName = dr[$"{colPrefix}machine_name"].ToString();
                ma.AgentKey = dr[$"{colPrefix}agent_key"].ToString();
                ma.VaultGuid = dr[$"{colPrefix}vault_guid"].ToString();
                ma.Architecture = dr[$"{colPrefix}architecture"].ToString();
                ma.OS = dr[$"{colPrefix}OS"].ToString();
                ma.OSVersion = dr[$"{colPrefix}OS_version"].ToString();
                // An empty or NULL agent version becomes "0.0.0".
                ma.AgentVersion = string.IsNullOrEmpty(dr[$"{colPrefix}agent_version"].ToString()) ? "0.0.0" : dr[$"{colPrefix}agent_version"].ToString();
                ma.IsDeleted = Convert.ToBoolean(dr[$"{colPrefix}is_deleted"]);
                // The modulus is kept as text, while the exponent column is parsed into an int and
                // stored in ExponentHex.
                ma.PublicKey = new RSAPublicKey()
                {
                    ModulusHex = dr[$"{colPrefix}public_key_mod"].ToString(),
                    ExponentHex = Convert.ToInt32(dr[$"{colPrefix}public_key_exp"].ToString())
                };
                ma.IsEncrypted = Convert.ToBoolean(dr[$"{colPrefix}is_encrypted"]);
                ma.IsDisabled = Convert.ToBoolean(dr[$"{colPrefix}is_disabled"]);
                ma.IsDeleted = Convert.ToBoolean(dr[$"{colPrefix}is_deleted"]);
                ma.IsCloudDataDeleted = Convert.ToBoolean(dr[$"{colPrefix}is_data_deleted"]);
                ma.UseServiceNet = Convert.ToBoolean(dr[$"{colPrefix}use_servicenet"]);
                // Failover is reported as on only when both failover_enabled and use_servicenet
                // are true. For example, failover_enabled = 1 with use_servicenet = 0 gives false.
                ma.UseFailoverUri = Convert.ToBoolean(dr[$"{colPrefix}failover_enabled"]) && ma.UseServiceNet;
                ma.Datacenter = string.IsNullOrEmpty(dr[$"{colPrefix}datacenter"].ToString()) ? string.Empty : dr[$"{colPrefix}datacenter"].ToString();
                // An empty or NULL IP address becomes the text "NA" rather than an empty string.
                ma.PublicIPAddress = string.IsNullOrEmpty(dr[$"{colPrefix}ipaddress"].ToString()) ? "NA" : dr[$"{colPrefix}ipaddress"].ToString();
                ma.ContainerName = string.IsNullOrEmpty(dr[$"{colPrefix}container_name"].ToString()) ? string.Empty : dr[$"{colPrefix}container_name"].ToString();
                StorageProvider storageProvider;
                // An unrecognised storage provider value falls back to the enum's default instead
                // of throwing. TryParse also accepts numeric text.
                ma.StorageProvider = Enum.TryParse(dr[$"{colPrefix}storage_provider"].ToString(), out storageProvider) ? storageProvider : default(StorageProvider);

                // An empty storage location yields null. Otherwise Enum.Parse is case-insensitive
                // but throws on an unknown name, which aborts the whole row mapping.
                if (string.IsNullOrEmpty(dr[$"{colPrefix}storage_location"].ToString()))
                {
                    ma.StorageLocation = null;
                }
                else
                {
                    ma.StorageLocation = (StorageLocation)Enum.Parse(typeof(StorageLocation), dr[$"{colPrefix}storage_location"].ToString(), true);
                }

                ma.StorageLocationBaseUrl = string.IsNullOrWhiteSpace(dr[$"{colPrefix}storage_location_base_url"].ToString()) ? string.Empty : dr[$"{colPrefix}storage_location_base_url"].ToString();
                // Blank or whitespace-only host server values are normalised to an empty string,
                // so these properties are never null after mapping.
                ma.HostServerId = string.IsNullOrWhiteSpace(dr[$"{colPrefix}hostserver_id"].ToString()) ? string.Empty : dr[$"{colPrefix}hostserver_id"].ToString();
                ma.HostServerHostId =string.IsNullOrWhiteSpace(dr[$"{colPrefix}hostserver_host_guid"].ToString()) ? string.Empty : dr[$"{colPrefix}hostserver_host_guid"].ToString();
                HostServerType hosttype;
                // The host server type falls back to its default on unparseable values, the same
                // way StorageProvider does.
                ma.HostServerType = Enum.TryParse(dr[$"{colPrefix}hostserver_type"].ToString(), out hosttype) ? hosttype : default(HostServerType);
                ma.HostServerIpAddresses = string.IsNullOrWhiteSpace(dr[$"{colPrefix}hostserver_ipaddresses"].ToString()) ? string.Empty : dr[$"{colPrefix}hostserver_ipaddresses"].ToString();

                ma.LUB = dr[$"{colPrefix}LUB"].ToString();
                ma.LUD = Convert.ToDateTime(dr[$"{colPrefix}LUD"]);
                // The project_id column is read as an int into CloudAccountId, while the login
                // ticket's CloudAccountId is compared as a string elsewhere.
                ma.CloudAccountId = Convert.ToInt32(dr[$"{colPrefix}project_id"]);
                return ma;
            }
            return null;
        }

        /// <summary>
        /// Delete an agent from the system.
        /// </summary>
        /// <param name="agent"></param>
        public static void DeleteMachineAgent(MachineAgent agent)
        {
            // The ticket is read once up front so that its audit name can be passed to the delete
            // procedure.
            LoginTicketData currentUser = LoginTicketDataAccess.GetCurrent();
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            // Deletion requires the same CREATE access on the agent ID as updates do.
            if (authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, agent.ID, ENTITY_ACCESS_TYPE.CREATE))
            {
                using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                {
                    bool isDeleted = false;
                    try
                    {
                        // isDeleted is set only if the procedure call returns without throwing.
                        helper.ExecuteScalar("spDeleteMachineAgent", agent.ID, currentUser.AuditName);
                        isDeleted = true;
                    }
                    catch (Exception exception)
                    {
                        throw DorrevioException.LogException("Exception while Deleting Agent", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, exception);
                    }
                    finally
                    {
                        // Access is revoked only when the delete procedure succeeded, so the
                        // caller keeps rights to the agent if it fails.
                        if (isDeleted)
                        {
                            authorizationDataAccess.RevokeEntityAccess(ENTITY.DORREVIO_AGENT, agent.ID);
                        }
                    }
                }
            }
            else
            {
                throw DorrevioException.LogException("Unauthorized - Cannot DELETE Agent", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Performs no authorization. Any caller with a login ticket can run the migration
        /// procedure for the given IDs.
        /// </summary>
        public static void UpdateServerPropertiesFG2NGMigration(string serverId, string nextGenId, string publicIP, string tenantId)
        {
            LoginTicketData currentUser = LoginTicketDataAccess.GetCurrent();

            using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
            {
                try
                {
                    helper.ExecuteScalar("spMigrateFG2NG", serverId, nextGenId, publicIP, tenantId, currentUser.AuditName);
                    // Success and failure are both logged with all four identifiers before any
                    // rethrow, giving a trace of each attempted migration.
                    log.Info($"FG2NG Migration Success: FirstGen ID {serverId}, NextGenID {nextGenId}, publicIP {publicIP}, tenantId {tenantId}");
                }
                catch (Exception exception)
                {
                    log.Error($"FG2NG Migration Failed: FirstGen ID {serverId}, NextGenID {nextGenId}, publicIP {publicIP}, tenantId {tenantId}");
                    throw DorrevioException.LogException("Exception while FG2NG migration", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, exception);
                }
            }
        }

        /// <summary>
        /// Performs no authorization; the server ID and the caller's audit name go straight to the
        /// procedure.
        /// </summary>
        public static void ObscureAgentKey(string serverId)
        {
            LoginTicketData currentUser = LoginTicketDataAccess.GetCurrent();

            using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
            {
                try
                {
                    helper.ExecuteScalar("spObscureAgentKey", serverId, currentUser.AuditName);
                }
                catch (Exception exception)
                {
                    throw DorrevioException.LogException("Exception while Obscurring Agent", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, exception);
                }
            }
        }

        /// <summary>
        /// Access is checked before the connection is opened, so an unauthorized call never touches
        /// the database.
        /// </summary>
        public void UpdateActive(int machineAgentId, bool isActive)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (!authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, machineAgentId, ENTITY_ACCESS_TYPE.CREATE))
            {
                throw DorrevioException.LogException("Unauthorized - Cannot update agent status", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }

            using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
            {
                try
                {
                    // The procedure receives the negation of isActive as its first argument. For
                    // example, isActive = true is sent as false.
                    helper.ExecuteScalar("[spUpdateMachineAgentActiveStatus]", !isActive, machineAgentId, LoginTicketDataAccess.GetCurrent().AuditName);
                }
                catch (Exception exception)
                {
                    throw DorrevioException.LogException("Exception while updating agent status", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, exception);
                }
            }
        }

        public static string GetContainerName(string vaultGuid)
        {
            // A null or empty vault GUID returns an empty string without querying.
            if (string.IsNullOrEmpty(vaultGuid))
                return string.Empty;
            
            string containerName = string.Empty;
            using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
            {
                try
                {                    
                    SqlDataReader dr = helper.ExecuteReader("[spGetContainerName]", vaultGuid);
                    // If several rows match, the last container name wins. No rows returns the
                    // empty string set above.
                    while (dr.Read())
                    {
                        containerName = dr["container_name"].ToString();
                    }
                    dr.Close();
                    
                    return containerName;
                }
                catch (Exception exception)
                {
                    throw DorrevioException.LogException("Exception while getting container_name", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, exception);
                }
            }
        }

        public static List<LogFile> GetAgentLogs(int machineAgentId)
        {
            List<LogFile> logFiles = new List<LogFile>();

            var userDomainID = LoginTicketDataAccess.GetCurrent().UserDomainID;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            // Listing logs requires CREATE access on the agent, like every other agent operation
            // here.
            if (authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, machineAgentId, ENTITY_ACCESS_TYPE.CREATE))
            {
                using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                {
                    try
                    {
                        SqlDataReader dr = helper.ExecuteReader("spGetAgentLogFiles", machineAgentId);
                        while (dr.Read())
                        {
                            LogFile logFile = new LogFile();

                            logFile.RequestId = dr["request_id"].ToString();
                            logFile.FileName = dr["file_path"].ToString();
                            // Enum.Parse here is case-sensitive and throws on an unknown state
                            // name. That aborts the whole listing through the catch below.
                            logFile.CurrentState = (AgentLogUploadState)Enum.Parse(typeof(AgentLogUploadState), dr["current_state"].ToString());
                            // The ID and date are converted via their string forms. A NULL lud
                            // therefore becomes an empty string, and the conversion then throws.
                            logFile.MachineAgentId = Convert.ToInt32(dr["machine_agent_id"].ToString());
                            logFile.LUD = Convert.ToDateTime(dr["lud"].ToString());
                            logFile.LUB = dr["lub"].ToString();

                            logFiles.Add(logFile);
                        }

                        dr.Close();
                    }
                    catch (Exception exception)
                    {
                        throw DorrevioException.LogException("Exception while updating agent status", ERROR_CODE.UPDATE_ERROR, ERROR_SEVERITY.Logic, exception);
                    }
                }
            }
            else
            {
                throw DorrevioException.LogException("Unauthorized - Cannot get list of agent logs", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }

            return logFiles;
        }

        public static LogFile GetAgentLogFile(int machineAgentId, string logRequestId)
        {
            using (var scopeLog = new ScopeLog())
            {
                // A blank LogFile is created up front, so a request that matches no row is
                // returned with empty fields instead of null. UpdateLogUploadRequest relies on
                // this by testing RequestId.
                LogFile logFile = new LogFile();

                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

                if (authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, machineAgentId, ENTITY_ACCESS_TYPE.CREATE))
                {
                    using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                    {
                        try
                        {
                            // The lookup is keyed by both the agent and the request ID, so a
                            // request belonging to another agent yields no row.
                            SqlDataReader dr = helper.ExecuteReader("spGetAgentLogFile", machineAgentId, logRequestId);
                            while (dr.Read())
                            {
                                // If several rows match, the fields from the last row remain.
                                logFile.RequestId = dr["request_id"].ToString();
                                logFile.FileName = dr["file_path"].ToString();
                                logFile.CurrentState = (AgentLogUploadState)Enum.Parse(typeof(AgentLogUploadState), dr["current_state"].ToString());
                                logFile.MachineAgentId = Convert.ToInt32(dr["machine_agent_id"].ToString());
                                logFile.LUD = Convert.ToDateTime(dr["lud"].ToString());
                                logFile.LUB = dr["lub"].ToString();
                            }
                        }
                        catch (Exception exception)
                        {
                            throw DorrevioException.LogException("Exception while retrieving agent log file", ERROR_CODE.REQUEST_ERROR, ERROR_SEVERITY.Logic, exception);
                        }
                    }
                }
                else
                {
                    throw DorrevioException.LogException("Unauthorized - Cannot get agent log file", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
                }

                return logFile;
            }
        }

        public static void CreateLogUploadRequest(LogFile newLogFile)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            // Access is checked on the agent ID carried by the log file, so a caller can only
            // create requests for agents it holds CREATE rights on.
            if(authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, newLogFile.MachineAgentId, ENTITY_ACCESS_TYPE.CREATE))
            {
                try
                {
                    using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                    {
                        // ExecuteNonQuery is used because no result is read. CurrentState is
                        // passed as the enum value itself.
                        helper.ExecuteNonQuery("spCreateLogUploadRequest", newLogFile.MachineAgentId, newLogFile.RequestId, newLogFile.FileName, newLogFile.CurrentState, LoginTicketDataAccess.GetCurrent().AuditName);
                    }
                }
                catch (Exception e)
                {
                    throw DorrevioException.LogException("Error Creating the Log Upload Request", ERROR_CODE.DATABASE_ERROR, ERROR_SEVERITY.Critical, e);
                }
            }
            else
            {
                throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
        }

        public static void UpdateLogUploadRequest(LogFile logFile)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            if (authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, logFile.MachineAgentId, ENTITY_ACCESS_TYPE.CREATE))
            {
                // The update procedure receives only the request ID. This lookup ties the request
                // to the agent the caller was authorized for, and an unknown pairing is rejected
                // as Unauthorized. GetAgentLogFile repeats the entity check internally.
                if (string.IsNullOrEmpty(GetAgentLogFile(logFile.MachineAgentId, logFile.RequestId).RequestId))
                {
                    throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
                }

                try
                {
                    using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                    {
                        // The state is sent as its enum name string.
                        helper.ExecuteNonQuery("spUpdateLogUploadRequest", logFile.RequestId, logFile.CurrentState.ToString(), LoginTicketDataAccess.GetCurrent().AuditName);
                    }
                }
                catch (Exception e)
                {
                    throw DorrevioException.LogException("Error Updating the Log Upload Request", ERROR_CODE.DATABASE_ERROR, ERROR_SEVERITY.Critical, e);
                }
            }
            else
            {
                throw DorrevioException.LogException("Unauthorized", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Migrate all agent backups from source to destination agent
        /// </summary>
        /// <param name="srcMachineId"></param>
        /// <param name="dstMachineId"></param>
        public static void MigrateMachineVault(int srcMachineId, int dstMachineId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // Both agents are checked before deciding, and the procedure runs only when the caller
            // holds CREATE access on both IDs.
            var hasSrcMachineAccess = authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, srcMachineId, ENTITY_ACCESS_TYPE.CREATE);
            var hasDstMachineAccess = authorizationDataAccess.HasEntityAccess(ENTITY.DORREVIO_AGENT, dstMachineId, ENTITY_ACCESS_TYPE.CREATE);

            if (hasSrcMachineAccess && hasDstMachineAccess)
            {
                using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                {
                    // The procedure is run through ExecuteReader, and the reader is closed without
                    // reading any rows. Exceptions here are not wrapped by LogException.
                    SqlDataReader dr = helper.ExecuteReader("[spMigrateAgentBackups]", srcMachineId, dstMachineId);
                    dr.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("Unauthorized - Cannot list all machines with configurations", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
            }
        }

        public static List<MachineAgent> GetMachineAgentsWithConfigurations()
        {
            using (var scopeLog = new ScopeLog())
            {
                // Only the configured connecting username may list every agent, compared ignoring
                // case. No per-agent entity checks are made on the result.
                var isAuthenticated = LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.RAXCLOUD_MONGODB_CONNECTING_USERNAME.ToString()].ToUpper();
                if (!isAuthenticated)
                {
                    throw DorrevioException.LogException("Unauthorized - Cannot list all machines with configurations", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.Logic, new DorrevioDirectObjectReferenceException());
                }

                var machines = new List<MachineAgent>();
                using (var helper = new SqlHelper(Constants.SqlSetting.Core.ToString()))
                {
                    SqlDataReader dr = helper.ExecuteReader("[spGetMachineAgentsWithConfigurations]");
                    while (dr.Read())
                    {
                        // As in the project listing, rows with a NULL flavor_id add null entries
                        // to the list.
                        machines.Add(MachineAgentDataAccess.PopulateMachineAgent(dr));
                    }
                    dr.Close();
                }

                return machines;
            }
        }
    }
}
