/*
 * Records daily and weekly report subscriptions for one email address as two independent flags;
 * the nested enum starts at 1.
 */
namespace Dorrevio.Net.Models
{
    public class CloudReportingPreference
    {
        public enum ReportingFrequency
        {
            Daily = 1,
            Weekly
        }

        public bool IsSubscribedDaily { get; set; }
        public bool IsSubscribedWeekly { get; set; }
        public string EmailAddress { get; set; }
    }
}
