namespace Dorrevio.Net.Models
{
    public enum ScheduleFrequency
    {
        /// <summary>
        /// Explicit, non-contiguous values. 0, 1 and 4 match no member.
        /// </summary>
        Manually = 6,
        Hourly = 5,
        Daily = 3,
        Weekly = 2,
        CONTINUOUS,
        CONTINUOUS_AUTO_PAUSE,
        DAILY,
        Manual,
        WEEKLY,
    }
}
