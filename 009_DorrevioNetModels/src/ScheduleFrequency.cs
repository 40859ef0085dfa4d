/*
 * Frequencies with explicit, non-sequential numbers (Weekly 2, Daily 3, Hourly 5, Manually 6);
 * three aliases reuse these numbers.
 */
namespace Dorrevio.Net.Models
{
    public enum ScheduleFrequency
    {
        Manually = 6,
        Hourly = 5,
        Daily = 3,
        Weekly = 2,
        CONTINUOUS = 7,
        CONTINUOUS_AUTO_PAUSE = 8,
        DAILY = Daily,
        Manual = Manually,
        WEEKLY = Weekly,
    }
}
