/*
 * Agent states; ONLINE is an alias of Online (0), and IN_BACKUP_OR_RESTORE takes 4.
 */
namespace Dorrevio.Net.Models
{
    public enum AgentStatus
    {
        Online = 0,

        Offline = 1,

        Unknown = 2,

        Disabled = 3,
        IN_BACKUP_OR_RESTORE,
        ONLINE = Online,
    }
}
