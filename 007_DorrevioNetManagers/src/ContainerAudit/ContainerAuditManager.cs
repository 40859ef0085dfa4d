/*
 * Lists machine agents not marked deleted and records, for one agent per call, the storage size
 * and object count of its backup container. The counts are read live from the volume service of
 * the agent's datacenter. That read happens only when the agent has a container name and is not
 * marked data-deleted; otherwise zeros are recorded. Each snapshot is written through the injected
 * data access object.
 */
using log4net;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.ContainerAudit;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Utility;
using System.Collections.Generic;

namespace Dorrevio.Net.Managers.ContainerAudit
{
    public class ContainerAuditManager : IContainerAuditManager
    {
        /// <summary>
        /// One logger shared by all instances, used for the debug notes on agents recorded as
        /// empty.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ContainerAuditManager));

        // DataAccess Members:
        private IContainerAuditDataAccess containerAuditDataAccess;

        // Constructor:
        public ContainerAuditManager(IContainerAuditDataAccess _containerAuditDataAccess)
        {
            containerAuditDataAccess = _containerAuditDataAccess;
        }

        /// <summary>
        /// This method return all machine agents that are not marked as deleted in the database
        /// </summary>
        /// <returns></returns>
        public List<MachineAgent> GetMachineAgentsNotDeleted()
        {
            using (new ScopeLog())
            {
                return containerAuditDataAccess.GetMachineAgentsNotDeleted();
            }
        }

        /// <summary>
        /// This method records the size (totalStorage) and object count (totalObjectsInVolume) as seen even if the machine agent or 
        /// container is marked as deleted.
        /// </summary>
        /// <param name="ma"></param>
        public void RecordContainerSnapshot(MachineAgent ma)
        {
            using (new ScopeLog())
            {
                string datacenter = ma.Datacenter;
                string container_name = ma.ContainerName;
                Dorrevio.Net.ExternalAPIs.Gallerel.Container container = null;

                // A blank container name is checked before the data-deleted flag, so an agent with
                // both conditions logs only the blank-name message.
                if (string.IsNullOrEmpty(container_name))
                    log.Debug($"Agent {ma.ID} has blank container name; recording as empty");
                else if (ma.IsCloudDataDeleted)
                    log.Debug($"Agent {ma.ID} already set as data-deleted; recording as empty");
                else
                    container = new Dorrevio.Net.Managers.DorrevioVolume.DorrevioVolumeManager(datacenter).GetContainerDetails(container_name);

                // Worked case: for a blank name, or when no container details come back, container
                // stays null and both TotalStorage and TotalObjectsInVolume become 0. The snapshot
                // is still written.
                ma.TotalStorage = container?.Size ?? 0;
                ma.TotalObjectsInVolume = container?.Count ?? 0;
                containerAuditDataAccess.RecordContainerSnapshot(ma);
            }
        }
    }
}
