/*
 * Declares a single operation that posts a KronosEvent and returns nothing.
 */
using Dorrevio.Net.Models.Kronos;

namespace Dorrevio.Net.Managers.Kronos
{
    public interface IKronosManager
    {
        void PostEvent(KronosEvent kronosEvent);
    }
}
