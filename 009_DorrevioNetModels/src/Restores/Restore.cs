using Dorrevio.Net.Models.BackupsAndRestores;
using System;
using System.ComponentModel.DataAnnotations;


namespace Dorrevio.Net.Models.Restores
{

    /// <summary>
    /// A request to restore one snapshot from a backup configuration onto a destination machine,
    /// possibly a different one from the source.
    /// </summary>
    public class Restore : BaseModel
    {
        /// <summary>
        /// BackupControlled WorkOrder
        /// </summary>
        public Int32 BackupId { get; set; }

        /// <summary>
        /// The ID of the snapshot being restored, used by the agent 
        /// </summary>
        public Int32 SnapShotId { get; set; }

        /// <summary>
        /// The date of the snapshot being restored, used by the agent
        /// </summary>
        public DateTime SnapShotDate { get; set; }

        /// <summary>
        /// The DB ID of the related backup configuration
        /// </summary>
        public Int32 BackupConfigurationId { get; set; }

        /// <summary>
        /// The name of the backup configuration
        /// </summary>
        public string BackupConfigurationName { get; set; }

        /// <summary>
        /// The machine ID of the agent initiating the request
        /// </summary>
        public MachineAgent SourceMachine { get; set; }

        /// <summary>
        /// The ID of the destination machine for the restore
        /// </summary>
        public MachineAgent DestinationMachine { get; set; }

        /// <summary>
        /// The source datacenter for the restore
        /// </summary>
        public string SourceDatacenter { get; set; }

        /// <summary>
        /// The restore state
        /// </summary>
        public RestoreState RestoreState { get; set; }
        
        /// <summary>
        /// The ID of the username this restore belongs to
        /// </summary>
        public Int32 DomainUsernameId { get; set; }

        /// <summary>
        /// The path to restore the files to
        /// </summary>
        public string DestinationPath { get; set; }

        /// <summary>
        /// Whether to overwrite existing files
        /// </summary>
        public bool OverwriteFiles { get; set; }

        /// <summary>
        /// To be deprecated. It is encrypted in memory.
        /// </summary>
        public string EncryptedPassword { get; set; }
    }
}
