using System.Collections.Generic;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess.ContainerAudit
{
    public interface IContainerAuditDataAccess
    {
        /// <summary>
        /// Get all machine agents that are not deleted
        /// </summary>
        /// <returns></returns>
        List<MachineAgent> GetMachineAgentsNotDeleted();
        /// <summary>
        /// Record a container snapshot for a machine agent
        /// </summary>
        /// <param name="ma"></param>
        void RecordContainerSnapshot( MachineAgent ma );
    }
}
