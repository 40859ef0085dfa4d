/*
 * Declares the contract for turning a machine agent's active flag on or off by its ID.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.DataAccess
{
	public interface IMachineAgentDataAccess
    {
        void UpdateActive( int machineAgentId, bool isActive );
    }
}
