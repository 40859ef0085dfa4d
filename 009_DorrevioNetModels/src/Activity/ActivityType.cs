/*
 * Activity kinds, numbered 0, 1 and 2 in declared order.
 */
namespace Dorrevio.Net.Models.Activity
{
    public enum ActivityType
    {
        Restore,

        Backup,

        Cleanup,
    }
}
