/*
 * Declares the contract for posting a single KronosEvent to storage.
 */
using Dorrevio.Net.Models.Kronos;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.DataAccess.Kronos
{
	public interface IKronosDataAccess
	{
        void PostEvent(KronosEvent kronosEvent);
	}
}
