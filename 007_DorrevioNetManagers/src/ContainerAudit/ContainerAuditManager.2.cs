/*
 * Records storage figures for machine agents through a data-access dependency supplied to the
 * constructor. Callers can fetch agents that are not marked deleted, then pass each one to
 * RecordContainerSnapshot. That method measures the agent's container in the agent's own
 * datacenter, or records zeros when the container name is blank or the agent's cloud data is
 * already flagged deleted. The figures are written onto the agent object and then persisted by the
 * same data-access dependency. Both public methods run inside a ScopeLog using block.
 */
using log4net;
using Dorrevio.Net.DataAccess.ContainerAudit;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Managers.DorrevioVolume;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using System.Collections.Generic;

namespace Dorrevio.Net.Managers.ContainerAudit
{
    public class ContainerAuditManager : IContainerAuditManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ContainerAuditManager));

        private IContainerAuditDataAccess containerAuditDataAccess;

        /// <summary>
        /// Constructor
        /// </summary>
        public ContainerAuditManager(IContainerAuditDataAccess _containerAuditDataAccess)
        {
            containerAuditDataAccess = _containerAuditDataAccess;

        }

        public List<MachineAgent> GetMachineAgentsNotDeleted()
        {
            using (new ScopeLog())
            {
                return containerAuditDataAccess.GetMachineAgentsNotDeleted();
            }
        }



        public void RecordContainerSnapshot(MachineAgent ma)
        {
            using (new ScopeLog())
            {
                string dc = ma.Datacenter;
                string container_name = ma.ContainerName;

                // Stays null in both skip branches, so the null-conditional reads below turn it
                // into a size and count of zero.
                Container cstat = null;

                if (string.IsNullOrEmpty(container_name))
                {
                    log.Debug($"Agent {ma.ID} has blank container name; recording as empty");

                    // Special case for anomalous BLANK agent entry
                }
                else if (ma.IsCloudDataDeleted)
                {
                    log.Debug($"Agent {ma.ID} already set as data-deleted; recording as empty");

                    // A common case – the agent has been configured to be deleted.
                }
                else
                {
                    // A new volume manager is built on each call, bound to the agent's datacenter
                    // rather than a fixed one.
                    var volume = new DorrevioVolumeManager(dc);
                    cstat = volume.GetContainerDetails(container_name);
                }

                // The agent passed in is changed in place, so the caller's object also carries the
                // new totals after this call.
                ma.TotalStorage = cstat?.Size ?? 0;
                ma.TotalObjectsInVolume = cstat?.Count ?? 0;

                // Record that size or blank in our SETUP table
                containerAuditDataAccess.RecordContainerSnapshot(ma);
            }
        }
    }
}
