using System;
using Dorrevio.Net.Models.BackupsAndRestores;
using System.Collections.Generic;

namespace Dorrevio.Net.Models.Restores
{
    /// <summary>
    /// Join of Restore Sumary and Restore Reports Range.
    /// </summary>
    public class RestoreReport : BaseModel
    {
        /// <summary>
        /// Restore Record ID
        /// </summary>
        public Int32 RestoreId { get; set; }
        
        /// <summary>
        /// Backup ID
        /// </summary>
        public Int32 BackupId { get; set; }
        
        /// <summary>
        /// Backup Configuration ID
        /// </summary>
        public Int32 BackupConfigurationId { get; set; }
        
        /// <summary>
        /// Backup Configuration Name
        /// </summary>
        public string BackupConfigurationName { get; set; }
        
        /// <summary>
        /// Restore Point
        /// </summary>
        public DateTime RestorePoint {get;set;}

        /// <summary>
        /// Source Machine Agent
        /// </summary>
        public MachineAgent SourceMachine { get; set; }

        /// <summary>
        /// Restore Destination Machine
        /// </summary>
        public MachineAgent DestinationMachine { get; set; }

        /// <summary>
        /// Destination Path given by User
        /// </summary>
        public string DestinationPath{get;set;}

        /// <summary>
        /// Start Time
        /// </summary>
        public DateTime StartedTime {get;set;}

        /// <summary>
        /// End Time
        /// </summary>
        public DateTime EndedTime {get;set;}

        /// <summary>
        /// Current Restore State
        /// </summary>
        public RestoreState CurrentState {get;set;}
        
        /// <summary>
        /// Number of Files Restored
        /// </summary>
        public Int64 NumFilesRestored {get;set;}
        
        /// <summary>
        /// Number of Bytes Restored
        /// </summary>
        public Int64 NumBytesRestored {get;set;}

        /// <summary>
        /// Number of Errors or Skips
        /// </summary>
        public Int64 NumErrors {set;get;}

        /// <summary>
        /// Reason Code for Exit
        /// See Std out for details.
        /// </summary>
        public AgentErrorCode ReasonCode {set;get;}

        /// <summary>
        /// Diagnostics or Exit Reason
        /// </summary>
        public string Diagnostics { get; set; }

        /// <summary>
        /// May be null when a report carries no error rows.
        /// </summary>
        public List<RestoreReportErrorList> ErrorList { get; set; }

        /// <summary>
        /// Domain Username ID for whom this restore reprot belongs to.
        /// </summary>
        public string AccountId { get; set; }
    }
}
