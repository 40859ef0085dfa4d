/*
 * A configuration's name with its last and next backup times, both nullable.
 */
using System;

namespace Dorrevio.Net.Models.DorrevioSystem
{
    public class BackupConfigurationSystem : BaseModel
    {
        public string BackupConfigurationName { get; set; }

        public DateTime? LastBackup { get; set; }

        public DateTime? NextBackup { get; set; }
    }
}
