/*
 * Declares listing the machine agents not marked deleted and recording a container snapshot for
 * one agent.
 */
using System.Collections.Generic;
using Dorrevio.Net.Models;


namespace Dorrevio.Net.Managers.ContainerAudit
{
    public interface IContainerAuditManager
    {
        List<MachineAgent> GetMachineAgentsNotDeleted();
        void RecordContainerSnapshot(MachineAgent ma);
    }

}
