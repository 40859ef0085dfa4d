/*
 * Report for one backup run: the run and configuration it belongs to, start and end times, file
 * and byte counters, error count, reason code and a list of error rows. State reuses
 * Backup.BackupState and the reason uses AgentErrorCode, so values stay in step with those enums.
 */
using System;
using System.Collections.Generic;

namespace Dorrevio.Net.Models.Backups
{
    public class BackupReport : BaseModel
    {
        public BackupReport() { }

        public int BackupId { get; set; }

        public int BackupConfigurationId { get; set; }
        
        public string BackupConfigurationName { get; set; }

        public bool BackupConfigurationIsDeleted { get; set; }

        public MachineAgent SourceMachine { get; set; }

        public int SnapshotId { get; set; }

        public Backup.BackupState CurrentState { get; set; }

        public DateTime StartedTime { get; set; }
        
        public DateTime EndedTime { get; set; }
         
        public long FilesSearched { get; set; }
        
        public long BytesSearched { get; set; }
        
        public long FilesBackedUp { get; set; }
        
        public long BytesBackedUp { get; set; }
        
        public long BytesInDb { get; set; }
        
        public long AverageBandwidthBps { get; set; }
        
        public long TotalErrors { get; set; }
        
        public AgentErrorCode ReasonCode { get; set; }
        
        public string Diagnostics { get; set; }
        
        /// <summary>
        /// The constructor does not create this list; it stays null until a caller assigns one.
        /// </summary>
        public List<BackupReportErrorList> ErrorList { get; set; }
        
        public bool IsPurged { get; set; }

        public int AccountId { get; set; }

    }
}
