using System;
using Dorrevio.Net.Models.Configuration;
using System.Collections.Generic;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// One include or exclude rule of a restore, sent only inside the Inclusions and Exclusions
    /// lists of StartRestore.
    /// </summary>
    public class StartRestoreFileItem : RSEDataObject
    {
        public string Pattern { get; set; }
        public string Type { get; set; }
        public string Module { get; set; }
        public string Args { get; set; }
    }

    /// <summary>
    /// Request to start a restore.
    /// </summary>
    public class StartRestore : RSEDataObject
    {
        /// <summary>
        /// Uniquely identifies the individual restore.This is the API value, not the DORREVIO value.
        /// </summary>
        public int RestoreId { get; set; }

        /// <summary>
        /// Backup configuration that defines what data is to be restored. This is the API value, not the DORREVIO value.
        /// </summary>
        public int RestoreBackupConfigurationId { get; set; }

        /// <summary>
        /// Uniquely identifies the snapshot that contains the data to be restored.This is the API value, not the DORREVIO value.
        /// </summary>
        public int RestoreFromSnapshotId { get; set; }

        /// <summary>
        /// The lists and VolumeSource are reference types and are null unless the sender sets them,
        /// so readers should allow for null.
        /// </summary>
        public bool OverwriteFiles { get; set; }
        public List<StartRestoreFileItem> Inclusions { get; set; }
        public List<StartRestoreFileItem> Exclusions { get; set; }
        /// <summary>
        /// Where restored data is written; the shown code places no rule on the path format.
        /// </summary>
        public string Destination { get; set; }
        public VolumeConfiguration VolumeSource { get; set; }
    }
}
