/*
 * Per-configuration email settings: which outcomes send a notification and the address, which
 * carries the EmailFormat attribute. EmailAction pairs a configuration id with a free-text action.
 */
using Dorrevio.Net.Validation;

namespace Dorrevio.Net.Models.Backups
{
    public class EmailPreferences : BaseModel
    {
        public int BackupConfigurationId { get; set; }

        public bool CompletedNotification { get; set; }

        public bool FailedNotification { get; set; }

        [EmailFormat]
        public string EmailAddress { get; set; }
    }

    public class EmailAction : BaseModel
    {
        public int BackupConfigurationId { get; set; }

        public string Action { get; set; }
    }
}
