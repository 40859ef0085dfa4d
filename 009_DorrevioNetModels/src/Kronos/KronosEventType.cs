/*
 * Event kinds: Unknown is 0 and AgentShutdown follows as 1.
 */
namespace Dorrevio.Net.Models.Kronos
{
    public enum KronosEventType
    {
        Unknown = 0,
        
        AgentShutdown
    }
}
