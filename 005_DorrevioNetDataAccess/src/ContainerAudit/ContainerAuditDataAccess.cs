/*
 * Lists container agents for the admin account and writes container size snapshots for billing.
 * Listing first compares the current login ticket's username with the ADMIN_DOMAINNAME website
 * setting. It then maps each row through MachineAgentDataAccess.PopulateMachineAgent and adds the
 * cloud account id, which that mapper does not set here. Recording a snapshot sends one agent's
 * host ids, storage totals and the MB unit to the Billing database, stamped with the current
 * ticket's audit name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess.ContainerAudit
{
    public class ContainerAuditDataAccess : IContainerAuditDataAccess
    {
        /// <summary>
        /// Gets all the machine agents (container agents) without deleted status
        /// </summary>
        /// <returns>List of MachineAgent</returns>
        /// <exception cref="UnauthorizedAccessException"></exception>
        public List<MachineAgent> GetMachineAgentsNotDeleted()
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                string username = LoginTicketDataAccess.GetCurrent().Username;
                string adminAccount = WebsiteSettingManager.Get(WEBSITE_SETTING.ADMIN_DOMAINNAME);
                // Both sides are uppercased, so "admin" and "ADMIN" match. Any other user gets
                // UnauthorizedAccessException before any query runs.
                if (username.ToUpper() != adminAccount.ToUpper())
                {
                    throw new UnauthorizedAccessException(username + " is not authorized to list agents");
                }

                using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                {
                    SqlDataReader reader = mySqlHelper.ExecuteReader("[spGetMachineAgentsNotDeleted]");
                    List<MachineAgent> machineAgents = new List<MachineAgent>();

                    while (reader.Read())
                    {
                        MachineAgent ma = MachineAgentDataAccess.PopulateMachineAgent(reader);
                        // The direct cast needs a non-NULL int column. A DBNull value throws
                        // InvalidCastException.
                        ma.CloudAccountId = (int)reader["cloud_account_id"];
                        machineAgents.Add(ma);
                    }

                    // Returning inside the using blocks still disposes the SqlHelper and the
                    // ScopeLog.
                    return machineAgents;
                }
            }
        }
        #region parameterized
        public void RecordContainerSnapshot(MachineAgent ma)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                using (SqlHelper mySqlHelper = new SqlHelper("Billing"))
                {
                    // Null host ids are sent as empty strings. Storage is always labelled MB. The
                    // returned reader is closed at once because only the insert's side effect is
                    // wanted.
                    mySqlHelper.ExecuteReader("spInsertContainerSizeForBillingAudit",
                    ma.HostServerId ?? string.Empty,
                    ma.HostServerHostId ?? string.Empty,
                    ma.ID,
                    ma.TotalStorage,
                    StorageUnit.MB.ToString(),
                    ma.TotalObjectsInVolume,
                    LoginTicketDataAccess.GetCurrent().AuditName).Close();
                }
            }
        }


        #endregion
    }
}
