/*
 * Actions for a missed backup; Back and BackToBasic continue as 3 and 4.
 */
namespace Dorrevio.Net.Models
{
    public enum ScheduleMissedBackupAction
    {
        ASAP = 1,
        NextScheduledTime = 2,
        Back,
        BackToBasic,
    }
}
