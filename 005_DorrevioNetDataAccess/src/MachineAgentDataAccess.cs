/*
 * Reads and writes machine agent records in the "Core" database through stored procedures, mapping
 * result rows to MachineAgent and LogFile objects. Most public methods first ask who the caller is
 * from LoginTicketDataAccess.GetCurrent(), then check it with AuthorizationDataAccess or with a
 * username named in AppSetting. Unauthorized callers get an exception built by
 * DorrevioException.LogException, and database failures are wrapped the same way before they are
 * rethrown. The NoAuth lookups, GetMachineDetailsByServerId and a few maintenance writes call the
 * database with no check, and the guarded reads reuse them. Registration grants the current user
 * entity access to the new agent, and deletion and the Windows-service update revoke that access
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using log4net;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// Almost every member is static and is called on the class itself; UpdateActive is the only
    /// instance method, so it alone needs an object. Each call opens and disposes its own
    /// SqlHelper, so no database state carries over between calls.
    /// </summary>
    public class MachineAgentDataAccess : IMachineAgentDataAccess
    {
        /// <summary>
        /// Only the migration method writes to this logger directly; every other method reports
        /// through DorrevioException.LogException.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(MachineAgentDataAccess));

        /// <summary>
        /// Update the Machine Agent with either passed id or fetched using the Authenticated User
        /// </summary>
        /// <param name="machineAgent"></param>
        /// <returns></returns>
        public static bool UpdateAgent(MachineAgent machineAgent)
        {
            // The ScopeLog is disposed when this block ends, whether the method returns or throws.
            using (new ScopeLog())
            {
                // The domain is read before the check so the same value is passed to the
                // two-argument overload that does the write.
                int userDomainID = LoginTicketDataAccess.GetCurrent().UserDomainID;
                bool isAuthorized = false;
                var ada = new AuthorizationDataAccess();
                // The usernames are compared after ToUpper on both sides, so "svcuser" matches a
                // setting of "SVCUSER". The account named by ObjectReferenceExceptionUsername is
                // checked for the Agent feature in its own domain. Every other user needs Admin
                // entity access to this agent's ID.
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() ==
                    AppSetting.Settings[WEBSITE_SETTING.ObjectReferenceExceptionUsername.ToString()].ToUpper())
                    isAuthorized = ada.HasFeatureAccess(FEATURE.Agent, LoginTicketDataAccess.GetCurrent().UserDomainID);
                else
                    isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, machineAgent.ID, ENTITY_ACCESS_TYPE.Admin);
                

                // When neither check passes, control falls through to the throw below and no
                // database call is made.
                if (isAuthorized)
                {
                    // The audit name is stamped on the object before the write, so the caller's
                    // instance also carries the new LUB afterwards.
                    machineAgent.LUB = LoginTicketDataAccess.GetCurrent().AuditName;

                    // This delegates to the overload below, which performs no authorization of its
                    // own.
                    return UpdateAgent(machineAgent, userDomainID);
                }
                // This throw is reached only when isAuthorized is false, because the authorized
                // branch always returns.
                throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Update the Machine Agent for the given user domain
        /// </summary>
        /// <param name="machineAgent"></param>
        /// <param name="userDomainID"></param>
        /// <returns></returns>
        public static bool UpdateAgent(MachineAgent machineAgent, int userDomainID)
        {
            // The arguments are positional, so their order must match the parameters of
            // spUpdateMachineAgent2 exactly. A reordering here would send values to the wrong
            // columns without any error.
            try
            {
                
                // The SqlHelper is disposed on leaving the block, before true is returned.
                using (var dba = new SqlHelper("Core"))
                {
                    // PublicKey is dereferenced inside the try, so a null key surfaces as the
                    // wrapped error below and not as a bare exception. The empty string sits in
                    // the slot where UpdateAgentAsWinService passes EncryptedPassword. The scalar
                    // result is not inspected.
                    var iParam = dba.ExecuteScalar("spUpdateMachineAgent2",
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
                        "",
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
                        machineAgent.LUB
                        ,machineAgent.HostServerId,
                         machineAgent.HostServerType,
                        machineAgent.CloudAccountId);
                }
                // The method either returns true or throws, so callers never see false from it.
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including a null PublicKey, is logged as Critical and rethrown
                // with the original exception attached.
                throw DorrevioException.LogException(@"Error Updating the Agent", ERROR_CODE.Error,
                    ERROR_SEVERITY.Critical, ex);
            }
        }

        /// <summary>
        /// Register the Agent
        /// </summary>
        /// <param name="machineAgent"></param>
        /// <returns></returns>
        public static MachineAgent RegisterAgent(MachineAgent machineAgent)
        {
            // Registration is authorized against the caller's own domain user entity, because no
            // agent ID exists yet to check.
            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var ada = new AuthorizationDataAccess();
            // Admin access on DomainUsernameEntity for the caller's own domain is the only
            // condition; the agent's contents are not checked.
            var isAuthorized = ada.HasEntityAccess(ENTITY.DomainUsernameEntity, userDomainId, ENTITY_ACCESS_TYPE.Admin);
            if (isAuthorized)
            {
                // The wrapping below covers both the insert and the access grant that follows.
                try
                {
                    // This is forced to false so a caller cannot register an agent that is already
                    // marked deleted.
                    machineAgent.IsDeleted = false;
                    machineAgent.LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                    int? iParam;
                    using (var dba = new SqlHelper("Core"))
                    {
                        // Unlike the update procedures, spAddAgent receives HashedAgentKey, not
                        // AgentKey. Flavor and HostServerType are sent as their integer values. As
                        // with every call here, the order must match the procedure's parameter
                        // list.
                        iParam = dba.ExecuteScalar("spAddAgent", userDomainId, machineAgent.MachineName,
                            machineAgent.HashedAgentKey,
                            machineAgent.VaultGuid, machineAgent.Architecture,
                            machineAgent.OS, machineAgent.OSVersion,
                            machineAgent.IsDeleted, machineAgent.PublicKey.ExponentHex, machineAgent.PublicKey.ModulusHex,
                            machineAgent.UseServiceNet,
                            machineAgent.PublicIPAddress, (int) machineAgent.Flavor, machineAgent.Datacenter,
                            (int) machineAgent.HostServerType, machineAgent.HostServerId, machineAgent.HostServerHostId,
                            machineAgent.HostServerIpAddresses, machineAgent.LUB);
                    }
                    // The value returned by spAddAgent is used as the new agent's ID. If the
                    // procedure returns null, .Value throws InvalidOperationException, which is
                    // caught and wrapped below. The grant runs before the ID is copied onto the
                    // object, so a failed grant leaves machineAgent.ID unchanged.
                    ada.GrantEntityAccess(ENTITY.MachineAgent, iParam.Value);
                    // The caller's own instance is updated in place and also returned.
                    machineAgent.ID = iParam.Value;
                }
                catch (Exception ex)
                {
                    // Any error from the insert or the grant arrives here, including a missing
                    // scalar. In that case the row may already exist even though the caller
                    // receives an exception.
                    throw DorrevioException.LogException(@"Error registering the Agent", ERROR_CODE.Error,
                        ERROR_SEVERITY.Critical,
                        ex);
                }
            }
            else
            {
                // An unauthorized caller gets the same exception type as the other methods, and no
                // database call is made.
                throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }

            // Reached only on success, with ID holding the value the procedure returned.
            return machineAgent;
        }

        /// <summary>
        /// Update the Machine Agent as Window service to maintain consistency with Hosting Provider (Provider Specific)
        /// </summary>
        /// <param name="machineAgent"></param>
        /// <returns></returns>
        public static bool UpdateAgentAsWinService(MachineAgent machineAgent)
        {
            // The domain ID is passed through to the procedure as its first argument.
            int userDomainID = LoginTicketDataAccess.GetCurrent().UserDomainID;
            bool isAuthorized = false;
            var ada = new AuthorizationDataAccess();
            // Only the account named by ObjectReferenceExceptionUsername can pass, and only if it
            // has the Agent feature in its own domain. With no else branch, every other user stays
            // unauthorized.
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() ==
                AppSetting.Settings[WEBSITE_SETTING.ObjectReferenceExceptionUsername.ToString()].ToUpper())
                isAuthorized = ada.HasFeatureAccess(FEATURE.Agent, LoginTicketDataAccess.GetCurrent().UserDomainID);


            // A caller that fails the check skips the finally block, so no access is revoked.
            if (isAuthorized)
            {
                try
                {
                    // LUD and DeletedDateUTC come from two separate UtcNow reads, so they can
                    // differ by a few ticks.
                    machineAgent.LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                    machineAgent.LUD = DateTime.UtcNow;
                    machineAgent.DeletedDateUTC = DateTime.UtcNow;
                    int? iParam;
                    using (var dba = new SqlHelper("Core"))
                    {
                        // The bracketed name is passed as given. This procedure receives
                        // EncryptedPassword where spUpdateMachineAgent2 receives an empty string.
                        // It also takes explicit LUD and DeletedDateUTC values.
                        iParam = dba.ExecuteScalar("[spUpdateMachineAgentAsWinService]",
                            userDomainID, machineAgent.ID, machineAgent.MachineName, machineAgent.AgentKey,
                            machineAgent.VaultGuid,
                            machineAgent.Architecture, machineAgent.OS,
                            machineAgent.OSVersion,
                            machineAgent.AgentVersion, machineAgent.PublicKey.ModulusHex,
                            machineAgent.PublicKey.ExponentHex,
                            machineAgent.IsEncrypted, machineAgent.EncryptedPassword, machineAgent.IsDisabled,
                            machineAgent.IsDeleted,
                            machineAgent.IsCloudDataDeleted, machineAgent.UseServiceNet, machineAgent.LUB,
                            machineAgent.LUD,
                            machineAgent.DeletedDateUTC);
                    }

                    // The finally block runs after this return value is set, so access is revoked
                    // even on success.
                    return true;
                }
                catch (Exception ex)
                {
                    // On failure the finally block still revokes access, and then the wrapped
                    // exception propagates.
                    throw DorrevioException.LogException(@"Error Updating the Agent", ERROR_CODE.Error,
                        ERROR_SEVERITY.Critical,
                        ex);
                }
                finally
                {
                    // This removes the caller's entity access to the agent whether or not the
                    // update succeeded. After it, the entity-access checks in this class no longer
                    // pass for this agent unless access is granted again.
                    ada.RevokeEntityAccess(ENTITY.MachineAgent, machineAgent.ID);
                }
            }
            
            throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
        }
        

        /// <summary>
        /// There is no authorization or login-ticket lookup here. The audit name comes from the
        /// DeletedAgent passed in, not from the current caller.
        /// </summary>
        public static bool UpdateAgentForInvalidUsers(DeletedAgent deleteAgent)
        {
            try
            {
                int? iParam;
                
                // Only the agent ID and LUB are sent; the scalar result is stored but never read.
                using (var dba = new SqlHelper("Core"))
                {
                    iParam = dba.ExecuteScalar("[spUpdateMachineAgentForInvalidUsers]", deleteAgent.ID,
                        deleteAgent.LUB);
                }
                // As with UpdateAgent, this returns true or throws, never false.
                return true;
            }
            catch (Exception ex)
            {
                throw DorrevioException.LogException(@"Error Updating the Agent", ERROR_CODE.Error,
                    ERROR_SEVERITY.Critical,
                    ex);
            }
        }

        /// <summary>
        /// Turn on or Off Agent Encryption of API Credentials
        /// </summary>
        /// <param name="machineAgent"></param>
        public static void SetEncryptionSettings(MachineAgent machineAgent)
        {
            // The caller needs Admin entity access to the agent before its encryption flag can
            // change.
            var ada = new AuthorizationDataAccess();
            var isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, machineAgent.ID,
                ENTITY_ACCESS_TYPE.Admin);
            if (isAuthorized)
            {
                try
                {
                    // The audit name is written to the caller's object before the call and is sent
                    // as the procedure's third argument.
                    machineAgent.LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                    int? iParam;
                    using (var dba = new SqlHelper("Core"))
                    {
                        // Only ID, IsEncrypted and LUB are sent, so other fields on the object
                        // have no effect here.
                        iParam = dba.ExecuteScalar("spUpdateEncryptionSettings", machineAgent.ID,
                            machineAgent.IsEncrypted, machineAgent.LUB);
                    }
                }
                catch (Exception ex)
                {
                    // Any database error is logged as Critical and rethrown.
                    throw DorrevioException.LogException(@"Error setting the encryption settings for the agent",
                        ERROR_CODE.Error,
                        ERROR_SEVERITY.Critical,
                        ex);
                }
            }
            else
            {
                // No database call is made for an unauthorized caller.
                throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Returns every agent row for the project, after checking the caller in one of two ways.
        /// </summary>
        public static List<MachineAgent> GetMachineAgentsForProject(string projectId)
        {
            using (new ScopeLog())
            {
                bool isAuthorized = false;
                // When the login ticket carries a CloudAccountId, the caller may read only the
                // project whose ID matches it.
                if (!string.IsNullOrWhiteSpace(LoginTicketDataAccess.GetCurrent().CloudAccountId))
                {
                    // Both sides are trimmed and compared without regard to case, so a ticket
                    // value " Abc " matches projectId "abc". A null projectId is always refused.
                    isAuthorized = projectId != null &&
                                   string.Equals(LoginTicketDataAccess.GetCurrent().CloudAccountId.Trim(),
                                       projectId.Trim(), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // A ticket without a CloudAccountId is authorized only when its username
                    // matches FirstGenWorkFlowProcsesorUsername, ignoring case.
                    isAuthorized = LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.FirstGenWorkFlowProcsesorUsername.ToString()].ToUpper();
                }
                
                
                if (isAuthorized)
                {
                    var machineAgents = new List<MachineAgent>();
                    // Rows are read in the order the procedure returns them. A row whose flavor_id
                    // is NULL makes PopulateMachineAgent return null, and that null is added to
                    // the list as an entry.
                    using (var da = new SqlHelper("Core"))
                    {
                        var dr = da.ExecuteReader("spGetMachineAgentsForProject", projectId);
                        while (dr.Read())
                        {
                            machineAgents.Add(PopulateMachineAgent(dr));
                        }
                        dr.Close();
                    }
                    // An empty list means the project has no agent rows; an authorization failure
                    // never produces one, because it throws.
                    return machineAgents;
                }
                // Reached only when isAuthorized is false.
                throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }
        }


        /// <summary>
        /// Looks up an agent by its key with no authorization. GetMachineAgent uses it and then
        /// applies the check itself.
        /// </summary>
        public static MachineAgent GetMachineAgentNoAuth(String agentKey)
        {
            MachineAgent machineAgent = null;

            using (var dba = new SqlHelper("Core"))
            {
                var dr = dba.ExecuteReader("spGetMachineAgentByAgentKey", agentKey);
                // If the procedure returns several rows, each one overwrites the last, so the
                // final row wins. With no rows the result stays null.
                while (dr.Read())
                    machineAgent = PopulateMachineAgent(dr);
                dr.Close();
            }
            return machineAgent;
        }

        /// <summary>
        /// Get Machine Agent by Agent Key
        /// </summary>
        /// <param name="agentKey"></param>
        /// <returns></returns>
        public static MachineAgent GetMachineAgent(string agentKey)
        {
            // The row has to be read first, because the entity check below needs the agent's
            // numeric ID and only the key is known here.
            var agent = GetMachineAgentNoAuth(agentKey);
            // A key that matches no row returns null without any authorization check, so an
            // unauthorized caller gets the same null as a caller looking up a missing key.
            if (agent != null)
            {
                bool isAuthorized = false;
                var ada = new AuthorizationDataAccess();
                // The account named by FirstGenVaultUploadUsername may read any agent; everyone
                // else needs Admin entity access to it.
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() ==
                    AppSetting.Settings[WEBSITE_SETTING.FirstGenVaultUploadUsername.ToString()].ToUpper())
                {
                    isAuthorized = true;
                }
                else
                {
                    isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, agent.ID, ENTITY_ACCESS_TYPE.Admin);
                }

                if (!isAuthorized)
                    throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                        new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }

            return agent;
        }

        /// <summary>
        /// Reads by numeric ID with no authorization; GetMachineAgentByMachineId wraps it with an
        /// entity check.
        /// </summary>
        public static MachineAgent GetMachineAgentByMachineIdNoAuth(int machineAgentId)
        {
            using (new ScopeLog())
            {
                MachineAgent machineAgent = null;

                using (var dba = new SqlHelper("Core"))
                {
                    var dr = dba.ExecuteReader("[spGetMachineAgentByMachineId]", machineAgentId);
                    // As in the key lookup, the last row wins, and a NULL flavor_id gives null.
                    while (dr.Read())
                        machineAgent = PopulateMachineAgent(dr);
                    dr.Close();
                    // Returning inside the using blocks still disposes the SqlHelper and the
                    // ScopeLog on the way out.
                    return machineAgent;
                }
            }
        }


        /// <summary>
        /// Get Machine Details by Server ID
        /// </summary>
        /// <param name="hostServerId"></param>
        /// <returns></returns>
        public static MachineAgent GetMachineDetailsByServerId(string hostServerId)
        {
            // No authorization is applied here. GetMachineAgentByServerId adds the entity check on
            // top of it.
            MachineAgent machineAgent = null;

            using (var dba = new SqlHelper("Core"))
            {
                var dr = dba.ExecuteReader("[spGetMachineAgentByServerId]", hostServerId);
                // The last matching row wins; with no rows the method returns null.
                while (dr.Read())
                    machineAgent = PopulateMachineAgent(dr);
                dr.Close();
            }
            return machineAgent;
        }


        /// <summary>
        /// Get Machine AGent by Machine Agent ID
        /// </summary>
        /// <param name="machineAgentId"></param>
        /// <returns></returns>
        public static MachineAgent GetMachineAgentByMachineId(int machineAgentId)
        {
            // Because the ID is already known, access is checked before any query runs.
            using (new ScopeLog())
            {
                var ada = new AuthorizationDataAccess();
                var isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Admin);
                if (isAuthorized)
                {
                    // This delegates to the unchecked read, which may still return null if no row
                    // exists.
                    return GetMachineAgentByMachineIdNoAuth(machineAgentId);
                }
                throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Get Machine Agent by Server Id
        /// </summary>
        /// <param name="hostServerId"></param>
        public static MachineAgent GetMachineAgentByServerId(string hostServerId)
        {
            // The agent is fetched first, because the entity check needs its numeric ID and only
            // the host server ID is known here.
            MachineAgent machineAgent = null;
            machineAgent = GetMachineDetailsByServerId(hostServerId);
            // A server ID with no agent returns null without any authorization check.
            if (machineAgent != null)
            {
                AuthorizationDataAccess ada = new AuthorizationDataAccess();
                var isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, machineAgent.ID, ENTITY_ACCESS_TYPE.Admin);
                if (!isAuthorized)
                    throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());

            }
            return machineAgent;
        }

        /// <summary>
        /// Populate the Machine Agent
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="colPrefix"></param>
        /// <returns></returns>
        public static MachineAgent PopulateMachineAgent(SqlDataReader dr, string colPrefix = null)
        {
            // With a prefix such as "ma_", every column is read as "ma_" plus the name, for
            // example "ma_flavor_id". A null prefix is treated as no prefix.
            if (colPrefix == null)
                colPrefix = string.Empty;
            // The flavor column decides whether an object is built at all. A NULL here makes the
            // method return null, and callers that collect rows keep that null.
            if (dr[colPrefix + "flavor_id"] != DBNull.Value)
            {
                // The flavor is read through its string form and converted to an int before the
                // cast, so an integer column value of 2 becomes (Flavor)2.
                Flavor flavor = (Flavor)Convert.ToInt32(dr[colPrefix + "flavor_id"].ToString());
                // The Flavor value selects which object MachineAgent.Create returns, so the flavor
                // is fixed before any field is set.
                MachineAgent machineAgent = MachineAgent.Create(flavor);
                machineAgent.ID = Convert.ToInt32(dr[colPrefix + "machine_agent_id"]);
                machineAgent.UserDomainId = Convert.ToInt32(dr[colPrefix + "domain_username_id"]);
                // A NULL column becomes DBNull, whose ToString() is an empty string, so these text
                // fields end up as "" rather than null.
                machineAgent.MachineName = dr[colPrefix + "machine_name"].ToString();
                machineAgent.AgentKey = dr[colPrefix + "agent_key"].ToString();
                machineAgent.VaultGuid = dr[colPrefix + "vault_guid"].ToString();
                machineAgent.Architecture = dr[colPrefix + "architecture"].ToString();
                machineAgent.OS = dr[colPrefix + "OS"].ToString();
                machineAgent.OSVersion = dr[colPrefix + "OS_version"].ToString();
                // An empty or NULL agent_version becomes "0.0.0", so callers always get a version
                // string; "2.1.4" is kept as is.
                machineAgent.AgentVersion = string.IsNullOrEmpty(dr[colPrefix + "agent_version"].ToString())
                    ? "0.0.0"
                    : dr[colPrefix + "agent_version"].ToString();
                // is_deleted is assigned here and again a few lines below from the same column, so
                // both assignments give the same result.
                machineAgent.IsDeleted = Convert.ToBoolean(dr[colPrefix + "is_deleted"]);
                // The exponent is parsed from the column's string form into an int, while the
                // modulus stays a hex string.
                machineAgent.PublicKey = new RSAPublicKey()
                {
                    ModulusHex = dr[colPrefix + "public_key_mod"].ToString(),
                    ExponentHex = Convert.ToInt32(dr[colPrefix + "public_key_exp"].ToString())
                };
                machineAgent.IsEncrypted = Convert.ToBoolean(dr[colPrefix + "is_encrypted"]);
                machineAgent.IsDisabled = Convert.ToBoolean(dr[colPrefix + "is_disabled"]);
                machineAgent.IsDeleted = Convert.ToBoolean(dr[colPrefix + "is_deleted"]);
                machineAgent.IsCloudDataDeleted = Convert.ToBoolean(dr[colPrefix + "is_data_deleted"]);
                machineAgent.UseServiceNet = Convert.ToBoolean(dr[colPrefix + "use_servicenet"]);
                // Failover is reported only when ServiceNet is also on: failover_enabled true with
                // use_servicenet false gives false. This depends on UseServiceNet being set on the
                // line above.
                machineAgent.UseFailoverUri = (Convert.ToBoolean(dr[colPrefix + "failover_enabled"]) &&
                                               machineAgent.UseServiceNet);
                machineAgent.Datacenter = string.IsNullOrEmpty(dr[colPrefix + "datacenter"].ToString())
                    ? string.Empty
                    : dr[colPrefix + "datacenter"].ToString();
                // A missing IP address becomes the text "NA", not an empty string, unlike the
                // neighbouring fields.
                machineAgent.PublicIPAddress = string.IsNullOrEmpty(dr[colPrefix + "ipaddress"].ToString())
                    ? "NA"
                    : dr[colPrefix + "ipaddress"].ToString();
                machineAgent.ContainerName = string.IsNullOrEmpty(dr[colPrefix + "container_name"].ToString())
                    ? string.Empty
                    : dr[colPrefix + "container_name"].ToString();
                Models.StorageProvider spTmp;

                // Enum.TryParse accepts a member name or a numeric string. Text that parses to
                // neither falls back to default(int), which is 0 cast to StorageProvider, so an
                // unknown provider never throws here.
                machineAgent.StorageProvider = (Models.StorageProvider)(Enum.TryParse<Models.StorageProvider>(dr[colPrefix + "storage_provider"].ToString(), out spTmp) ? (int)spTmp : default(int));

                // An empty or NULL storage_location leaves the location null, so callers must
                // handle a null StorageLocation.
                if (string.IsNullOrEmpty(dr[colPrefix + "storage_location"].ToString()))
                {
                    machineAgent.StorageLocation = null;
                }
                else
                {
                    // This parse ignores case, so "primary" and "PRIMARY" both resolve to the same
                    // member. Text that matches no member throws, unlike the storage provider
                    // above.
                    machineAgent.StorageLocation = (StorageLocation)Enum.Parse(typeof(StorageLocation),
                        dr[colPrefix + "storage_location"].ToString(), true);
                }
                // These use IsNullOrWhiteSpace, so a value of only spaces also becomes an empty
                // string.
                machineAgent.StorageLocationBaseUrl =
                    string.IsNullOrWhiteSpace(dr[colPrefix + "storage_location_base_url"].ToString())
                        ? string.Empty
                        : dr[colPrefix + "storage_location_base_url"].ToString();
                machineAgent.HostServerId =
                    string.IsNullOrWhiteSpace(dr[colPrefix + "hostserver_id"].ToString())
                        ? string.Empty
                        : dr[colPrefix + "hostserver_id"].ToString();
                machineAgent.HostServerHostId =
                    string.IsNullOrWhiteSpace(dr[colPrefix + "hostserver_host_guid"].ToString())
                        ? string.Empty
                        : dr[colPrefix + "hostserver_host_guid"].ToString();
                // An unparseable host server type falls back to the enum's default value instead
                // of throwing.
                machineAgent.HostServerType = Enum.TryParse(dr[colPrefix + "hostserver_type"].ToString(), out HostServerType hstTmp)
                    ? hstTmp
                    : default(HostServerType);
                machineAgent.HostServerIpAddresses =
                    string.IsNullOrWhiteSpace(dr[colPrefix + "hostserver_ipaddresses"].ToString())
                        ? string.Empty
                        : dr[colPrefix + "hostserver_ipaddresses"].ToString();
                machineAgent.LUB = dr[colPrefix + "LUB"].ToString();
                // LUD is converted directly from the column value; CloudAccountId below is read
                // from the project_id column as an int.
                machineAgent.LUD = Convert.ToDateTime(dr[colPrefix + "LUD"]);
                machineAgent.CloudAccountId = Convert.ToInt32(dr[colPrefix + "project_id"]);
                return machineAgent;
            }
            
            // Reached only when flavor_id is NULL, meaning no object is built for this row.
            return null;
        }

        public static void DeleteMachineAgent(MachineAgent agent)
        {
            // The ticket is read once so its audit name can be sent to the delete procedure.
            var lt = LoginTicketDataAccess.GetCurrent();
            var ada = new AuthorizationDataAccess();
            // The caller needs Admin entity access to the agent before it can be deleted.
            var isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, agent.ID, ENTITY_ACCESS_TYPE.Admin);
            if (isAuthorized)
            {
                using (var dba = new SqlHelper("Core"))
                {
                    try
                    {
                        // The agent is identified by ID alone, and the audit name from the ticket
                        // is recorded with the delete.
                        dba.ExecuteScalar("spDeleteMachineAgent", agent.ID, lt.AuditName);
                    }
                    catch (Exception ex)
                    {
                        // A database failure is rethrown with the Unauthorized code and Forbidden
                        // severity, so callers cannot tell it apart from a refusal by those values
                        // alone.
                        throw DorrevioException.LogException("Exception while Deleting Agent", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                            ex);
                    }
                    finally
                    {
                        // This revokes the caller's access to the agent whether or not the delete
                        // succeeded, and it runs before any exception from the catch leaves the
                        // method.
                        ada.RevokeEntityAccess(ENTITY.MachineAgent, agent.ID);
                    }
                }
            }
            else
            {
                throw DorrevioException.LogException(@"Unauthorized - Cannot DELETE Agent", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// There is no authorization check. The four identifiers and the caller's audit name go
        /// straight to spMigrateFG2NG.
        /// </summary>
        public static void UpdateServerPropertiesFG2NGMigration(string serverId, string nextGenId, string publicIP, string tenantId)
        {
            var lt = LoginTicketDataAccess.GetCurrent();
            using (var dba = new SqlHelper("Core"))
            {
                try
                {
                    dba.ExecuteScalar("spMigrateFG2NG", serverId, nextGenId, publicIP, tenantId, lt.AuditName);
                    // The success line is written only after the procedure returns without error.
                    log.Info($"FG2NG Migration Success: FirstGen ID { serverId}, NextGenID { nextGenId}, publicIP { publicIP}, tenantId { tenantId}");
                }
                catch (Exception ex)
                {
                    // The failure is logged with the same four identifiers before the wrapped
                    // exception is thrown.
                    log.Error($"FG2NG Migration Failed: FirstGen ID {serverId}, NextGenID { nextGenId}, publicIP { publicIP}, tenantId { tenantId}");
                    throw DorrevioException.LogException("Exception while FG2NG migration", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                        ex);
                }
            }
        }

        /// <summary>
        /// There is no authorization check; the agent is chosen by its server ID, and the caller's
        /// audit name is recorded with the change.
        /// </summary>
        public static void ObscureAgentKey(string serverId)
        {
            var lt = LoginTicketDataAccess.GetCurrent();
            using (var dba = new SqlHelper("Core"))
            {
                try
                {
                    // The scalar result is ignored, so the method cannot tell whether any row
                    // matched serverId.
                    dba.ExecuteScalar("spObscureAgentKey", serverId, lt.AuditName);
                }
                catch (Exception ex)
                {
                    throw DorrevioException.LogException("Exception while Obscurring Agent", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                        ex);
                }
            }
        }

        public void UpdateActive(int machineAgentId, bool isActive)
        {
            //check authorization
            var ada = new AuthorizationDataAccess();
            // The check runs before the SqlHelper is created, so an unauthorized caller never
            // reaches the database.
            if (!ada.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Admin))
            {
                throw DorrevioException.LogException("Unauthorized - Cannot update agent status", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }

            using (var dba = new SqlHelper("Core"))
            {
                try
                {
                    // The procedure's first argument is the inverse of isActive: passing true
                    // sends false and passing false sends true.
                    dba.ExecuteScalar("[spUpdateMachineAgentActiveStatus]", !isActive, machineAgentId, LoginTicketDataAccess.GetCurrent().AuditName);
                }
                catch (Exception ex)
                {
                    // A database error is rethrown with the Unauthorized code and Forbidden
                    // severity, as in the delete path.
                    throw DorrevioException.LogException("Exception while updating agent status", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                        ex);
                }
            }

            
        }

        /// <summary>
        /// Get Container Name by Vault GUID
        /// </summary>
        /// <param name="vaultGuid"></param>
        /// <returns></returns>
        public static string GetContainerName(string vaultGuid)
        {
            // A null or empty vault GUID returns an empty string without touching the database.
            if (string.IsNullOrEmpty(vaultGuid))
            {
                return string.Empty;
            }
            string containerName = string.Empty;
            bool isAuthorized = true;
            if (isAuthorized)
            {
                using (var dba = new SqlHelper("Core"))
                {
                    try
                    {
                        var dr = dba.ExecuteReader("[spGetContainerName]", vaultGuid);
                        // When several rows match, the last container_name read wins; with no rows
                        // the result stays an empty string.
                        while (dr.Read())
                        {
                            containerName = dr["container_name"].ToString();
                        }
                        dr.Close();
                        // Returning inside the using block still disposes the SqlHelper.
                        return containerName;
                    }
                    catch (Exception ex)
                    {
                        throw DorrevioException.LogException("Exception while getting container_name", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden, ex);
                    }
                }
            }

            return containerName;
        }

        /// <summary>
        /// Get Logs List for a given Agent
        /// </summary>
        /// <param name="machineAgentId"></param>
        /// <returns></returns>
        public static List<LogFile> GetAgentLogs(int machineAgentId)
        {
            // The list is created up front, so an authorized caller whose agent has no log rows
            // gets an empty list, not null.
            List<LogFile> agentLogFiles = new List<LogFile>();
            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var ada = new AuthorizationDataAccess();
            // The caller needs Admin entity access to the agent before its log files are listed.
            var isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Admin);
            if (isAuthorized)
            {
                using (var dba = new SqlHelper("Core"))
                {
                    try
                    {
                        var dr = dba.ExecuteReader("spGetAgentLogFiles", machineAgentId);
                        while (dr.Read())
                        {
                            LogFile agentLogFile = new LogFile();
                            agentLogFile.RequestId = dr["request_id"].ToString();
                            agentLogFile.FileName = dr["file_path"].ToString();
                            // current_state is parsed with case taken into account. Text that
                            // names no AgentLogUploadState member throws, which is caught below
                            // and rethrown with the LoggerError code.
                            agentLogFile.CurrentState = (AgentLogUploadState)Enum.Parse(typeof(AgentLogUploadState), dr["current_state"].ToString());
                            // The ID and the timestamp are converted from the columns' string
                            // forms, not from the raw values.
                            agentLogFile.MachineAgentId = Convert.ToInt32(dr["machine_agent_id"].ToString());
                            agentLogFile.LUD = Convert.ToDateTime(dr["lud"].ToString());
                            agentLogFile.LUB = dr["lub"].ToString();
                            agentLogFiles.Add(agentLogFile);
                        }
                        dr.Close();
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading, including a bad current_state, is wrapped
                        // with the LoggerError code.
                        throw DorrevioException.LogException("Exception while updating agent status", ERROR_CODE.LoggerError, ERROR_SEVERITY.Forbidden,
                            ex);
                    }
                }
            }
            else
            {
                throw DorrevioException.LogException("Unauthorized - Cannot get list of agent logs", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }
            // Reached only on the authorized path, after every row has been mapped.
            return agentLogFiles;
        }        

        //method for returning the logFile for specific machineAgent and request Id.
        public static LogFile GetAgentLogFile(int machineAgentId, string logRequestId)
        {
            using (new ScopeLog())
            {
                // The result starts as an empty LogFile, so a request ID with no matching row
                // returns an object with unset fields rather than null.
                var agentLogFile = new LogFile();
                var ada = new AuthorizationDataAccess();
                // The check is on the agent ID alone, and logRequestId is passed to the procedure
                // only after it succeeds.
                var isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Admin);
                if (isAuthorized)
                {
                    using (var dba = new SqlHelper("Core"))
                    {
                        try
                        {
                            var dr = dba.ExecuteReader("spGetAgentLogFile", machineAgentId, logRequestId);
                            // If several rows match, the fields are overwritten row by row and the
                            // last row's values remain.
                            while (dr.Read())
                            {
                                agentLogFile.RequestId = dr["request_id"].ToString();
                                agentLogFile.FileName = dr["file_path"].ToString();
                                // As in GetAgentLogs, an unknown state name throws and is rethrown
                                // with the LoggerError code.
                                agentLogFile.CurrentState =
                                    (AgentLogUploadState)
                                        Enum.Parse(typeof(AgentLogUploadState), dr["current_state"].ToString());
                                agentLogFile.MachineAgentId = Convert.ToInt32(dr["machine_agent_id"].ToString());
                                agentLogFile.LUD = Convert.ToDateTime(dr["lud"].ToString());
                                agentLogFile.LUB = dr["lub"].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            throw DorrevioException.LogException("Exception while retrieving agent log file",
                                ERROR_CODE.LoggerError, ERROR_SEVERITY.Forbidden,
                                ex);
                        }
                    }
                }
                else
                {
                    throw DorrevioException.LogException("Unauthorized - Cannot get agent log file", ERROR_CODE.Unauthorized,
                        ERROR_SEVERITY.Forbidden,
                        new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
                }
                // Returned after the ScopeLog block ends, whether or not a row was found.
                return agentLogFile;
            }
        }

        /// <summary>
        /// Creates a log upload row for an agent the caller administers.
        /// </summary>
        public static void CreateLogUploadRequest(LogFile newLogFile)
        {
            var ada = new AuthorizationDataAccess();
            // Access is checked against the agent ID carried by the LogFile itself.
            var isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, newLogFile.MachineAgentId, ENTITY_ACCESS_TYPE.Admin);
            if (isAuthorized)
            {
                try
                {
                    using (var dba = new SqlHelper("Core"))
                    {
                        // CurrentState is passed as the enum value, whereas UpdateLogUploadRequest
                        // passes its name as a string. The audit name comes from the current
                        // ticket, not from newLogFile.LUB.
                        dba.ExecuteNonQuery("spCreateLogUploadRequest", newLogFile.MachineAgentId, newLogFile.RequestId, newLogFile.FileName, newLogFile.CurrentState, LoginTicketDataAccess.GetCurrent().AuditName);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged as Critical and rethrown.
                    throw DorrevioException.LogException(@"Error Creating the Log Upload Request", ERROR_CODE.Error,
                        ERROR_SEVERITY.Critical, ex);
                }
            }
            else
            {
                throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }

        }

        /// <summary>
        /// Updates the state of an existing upload request after checking access to its agent.
        /// </summary>
        public static void UpdateLogUploadRequest(LogFile logFile)
        {
            var ada = new AuthorizationDataAccess();
            // Access is checked against logFile.MachineAgentId, but the procedure call below is
            // keyed by RequestId only.
            var isAuthorized = ada.HasEntityAccess(ENTITY.MachineAgent, logFile.MachineAgentId, ENTITY_ACCESS_TYPE.Admin);
            if (isAuthorized)
            {
                try
                {
                    using (var dba = new SqlHelper("Core"))
                    {
                        // The state goes to the procedure as its name, for example the member's
                        // identifier text, together with the caller's audit name.
                        dba.ExecuteNonQuery("spUpdateLogUploadRequest", logFile.RequestId, logFile.CurrentState.ToString(), LoginTicketDataAccess.GetCurrent().AuditName);
                    }
                }
                catch (Exception ex)
                {
                    // Any database error is logged as Critical and rethrown.
                    throw DorrevioException.LogException(@"Error Updating the Log Upload Request", ERROR_CODE.Error,
                        ERROR_SEVERITY.Critical, ex);
                }
            }
            else
            {
                throw DorrevioException.LogException(@"Unauthorized", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Moves backups between two agents; the caller needs Admin access to both of them.
        /// </summary>
        public static void MigrateMachineVault(int srcMachineId, int dstMachineId)
        {
            var ada = new AuthorizationDataAccess();
            var isAuthorizedSrc = ada.HasEntityAccess(ENTITY.MachineAgent, srcMachineId, ENTITY_ACCESS_TYPE.Admin);
            var isAuthorizedDst = ada.HasEntityAccess(ENTITY.MachineAgent, dstMachineId, ENTITY_ACCESS_TYPE.Admin);
            // If either check fails the method throws before any database call, so a partial move
            // cannot start from here.
            if (!isAuthorizedSrc || !isAuthorizedDst)
                throw DorrevioException.LogException("Unauthorized - Cannot list all machines with configurations", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                    new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());

            using (var dba = new SqlHelper("Core"))
            {
                // The procedure is run through ExecuteReader, and the reader is closed straight
                // away without reading any rows.
                var dr = dba.ExecuteReader("[spMigrateAgentBackups]", srcMachineId, dstMachineId);
                dr.Close();
            }

        }

        /// <summary>
        /// Lists every agent that the configuration procedure returns, and only for one service
        /// account.
        /// </summary>
        public static List<MachineAgent> GetMachineAgentsWithConfigurations()
        {
            using (new ScopeLog())
            {
                // Only the username named by BestSchedulerExceptionProcessorUsername may call
                // this; the comparison ignores case. No entity or feature check is made.
                var isAuthorized = LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.BestSchedulerExceptionProcessorUsername.ToString()].ToUpper();
                if (!isAuthorized)
                    throw DorrevioException.LogException("Unauthorized - Cannot list all machines with configurations", ERROR_CODE.Unauthorized, ERROR_SEVERITY.Forbidden,
                        new Dorrevio.Net.DataAccessException.DorrevioDirectObjectReferenceException());
                var machines = new List<MachineAgent>();
                using (var dba = new SqlHelper("Core"))
                {
                    // The procedure takes no arguments, so the result is not filtered by the
                    // caller's domain.
                    var dr = dba.ExecuteReader("[spGetMachineAgentsWithConfigurations]");
                    while (dr.Read())
                    {
                        // As in the project listing, a row with a NULL flavor_id adds a null entry
                        // to the list.
                        machines.Add(PopulateMachineAgent(dr));
                    }
                    dr.Close();
                }
                // Returned after the reader is closed and the SqlHelper is disposed.
                return machines;
            }
        }
    }
}
