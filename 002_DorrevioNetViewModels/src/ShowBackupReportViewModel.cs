/*
 * Shapes a BackupReport into the text and flags the report page shows, and turns such a view model
 * back into a BackupReport or a Backup. The forward conversion formats counts and byte sizes as
 * strings, computes the duration and whether restore is allowed, and maps each report error
 * through ShowBackupReportError. The reverse conversions parse State, and for the report also
 * Reason, back into enums with Enum.Parse, so they rely on those strings holding member names like
 * the ones the forward conversion writes. All three conversions are explicit.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// The view model version of a backup report.
    /// </summary>
    public class ShowBackupReportViewModel : ViewModelBase
    {
        /// <summary>
        /// Gets or sets the backup identifier.
        /// </summary>
        /// <value>
        /// The backup identifier.
        /// </value>
        public int BackupId { get; set; }

        /// <summary>
        /// Gets or sets the backup configuration identifier.
        /// </summary>
        /// <value>
        /// The backup configuration identifier.
        /// </value>
        public int BackupConfigurationId { get; set; }

        /// <summary>
        /// Gets or sets the name of the backup configuration.
        /// </summary>
        /// <value>
        /// The name of the backup configuration.
        /// </value>
        public string BackupConfigurationName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [backup configuration is deleted].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [backup configuration is deleted]; otherwise, <c>false</c>.
        /// </value>
        public bool BackupConfigurationIsDeleted { get; set; }

        /// <summary>
        /// Gets or sets the name of the computer.
        /// </summary>
        /// <value>
        /// The name of the computer.
        /// </value>
        public string ComputerName { get; set; }

        /// <summary>
        /// Gets or sets the machine agent identifier.
        /// </summary>
        /// <value>
        /// The machine agent identifier.
        /// </value>
        public int MachineAgentId { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public string State { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can restore.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can restore; otherwise, <c>false</c>.
        /// </value>
        public bool CanRestore { get; set; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>
        /// The start time.
        /// </value>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the completed time.
        /// </summary>
        /// <value>
        /// The completed time.
        /// </value>
        public DateTime CompletedTime { get; set; }

        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        /// <value>
        /// The duration.
        /// </value>
        public string Duration { get; set; }

        /// <summary>
        /// Gets or sets the snapshot identifier.
        /// </summary>
        /// <value>
        /// The snapshot identifier.
        /// </value>
        public int SnapshotId { get; set; }

        /// <summary>
        /// Gets or sets the files searched.
        /// </summary>
        /// <value>
        /// The files searched.
        /// </value>
        public string FilesSearched { get; set; }

        /// <summary>
        /// Gets or sets the bytes searched.
        /// </summary>
        /// <value>
        /// The bytes searched.
        /// </value>
        public string BytesSearched { get; set; }

        /// <summary>
        /// Gets or sets the files backed up.
        /// </summary>
        /// <value>
        /// The files backed up.
        /// </value>
        public string FilesBackedUp { get; set; }

        /// <summary>
        /// Gets or sets the bytes backed up.
        /// </summary>
        /// <value>
        /// The bytes backed up.
        /// </value>
        public string BytesBackedUp { get; set; }

        /// <summary>
        /// Gets or sets the num errors.
        /// </summary>
        /// <value>
        /// The num errors.
        /// </value>
        public long NumErrors { get; set; }

        /// <summary>
        /// Gets or sets the reason.
        /// </summary>
        /// <value>
        /// The reason.
        /// </value>
        public string Reason { get; set; }

        /// <summary>
        /// Gets or sets the diagnostics.
        /// </summary>
        /// <value>
        /// The diagnostics.
        /// </value>
        public string Diagnostics { get; set; }

        /// <summary>
        /// Gets or sets the error list.
        /// </summary>
        /// <value>
        /// The error list.
        /// </value>
        public List<ShowBackupReportError> ErrorList { get; set; }

        /// <summary>
        /// Gets or sets the datacenter of the machine.
        /// </summary>
        /// <value>
        /// The datacenter.
        /// </value>
        public string Datacenter { get; set; }

        /// <summary>
        /// Gets or sets the backup datacenter.
        /// </summary>
        /// <value>
        /// The backup datacenter.
        /// </value>
        public string BackupDatacenter { get; set; }

        /// <summary>
        /// Converts a model and translates it into a viewmodel object
        /// </summary>
        /// <param name="report">The BackupReport domain object</param>
        /// <returns>The viewmodel object translated from the BackupReport object</returns>
        public static explicit operator ShowBackupReportViewModel(BackupReport report)
        {
            // SourceMachine supplies the computer name and agent ID here and the datacenters
            // below, so a report without a source machine throws NullReferenceException. State
            // stores the enum member name, which the reverse conversions parse back.
            var viewModel = new ShowBackupReportViewModel
                                {
                                    BackupId = report.BackupId,
                                    BackupConfigurationId = report.BackupConfigurationId,
                                    BackupConfigurationName = report.BackupConfigurationName,
                                    BackupConfigurationIsDeleted = report.BackupConfigurationIsDeleted,
                                    ComputerName = report.SourceMachine.FriendlyName,
                                    MachineAgentId = report.SourceMachine.ID,
                                    State = report.CurrentState.ToString()
                                };

            // Restore is offered only when the backup data has not been purged and the state is
            // Completed or ExpiredUnread; an unpurged ExpiredUnread backup gives true, while a
            // purged Completed one gives false.
            viewModel.CanRestore = (!report.IsPurged && 
                                   (report.CurrentState == Backup.BackupState.Completed ||
                                    report.CurrentState == Backup.BackupState.ExpiredUnread));
            viewModel.StartTime = report.StartedTime; 
            viewModel.CompletedTime = report.EndedTime;
            // The duration is the TimeSpan's default text: a start of 10:00:00 and an end of
            // 11:30:15 on the same day gives "01:30:15", a span over a day gives a form like
            // "1.02:00:00", and an end before the start gives a leading minus sign.
            viewModel.Duration = report.EndedTime.Subtract(report.StartedTime).ToString();
  
            viewModel.SnapshotId = report.SnapshotId;
            // File counts become plain number text and the byte totals go through
            // DorrevioUtil.FormatBytes, so the view model keeps all four counts only as display
            // strings.
            viewModel.FilesSearched = report.FilesSearched.ToString();
            viewModel.BytesSearched = DorrevioUtil.FormatBytes(report.BytesSearched);
            viewModel.FilesBackedUp = report.FilesBackedUp.ToString();
            viewModel.BytesBackedUp = DorrevioUtil.FormatBytes(report.BytesBackedUp);
            viewModel.NumErrors = report.TotalErrors;
            // Reason holds the AgentErrorCode member name, which is what the conversion to
            // BackupReport parses.
            viewModel.Reason = report.ReasonCode.ToString();
            viewModel.Diagnostics = report.Diagnostics;

            // Each error goes through ShowBackupReportError's explicit operator in the model's
            // order; a null ErrorList makes Select throw ArgumentNullException, while an empty one
            // gives an empty list.
            viewModel.ErrorList = report.ErrorList.Select(x => (ShowBackupReportError)x).ToList();
            viewModel.Datacenter = report.SourceMachine.Datacenter;
            // A missing storage location becomes an empty string, the same rule BackupViewModel
            // uses, so this property is never null after conversion.
            viewModel.BackupDatacenter = report.SourceMachine.StorageLocation != null ?
                report.SourceMachine.StorageLocation.ToString() : string.Empty;

            return viewModel;
        }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="report_vm">The viewmodel that represents a backup report</param>
        /// <returns>The backupreport object translated from the viewmodel</returns>
        public static explicit operator BackupReport(ShowBackupReportViewModel report_vm)
        {
            // Only identifiers, names, state, times, snapshot ID, error total, reason and
            // diagnostics are set here. State and Reason must be member names or numeric strings:
            // "Completed" parses to Backup.BackupState.Completed, an unknown name makes Enum.Parse
            // throw ArgumentException and a null string throws ArgumentNullException.
            BackupReport backupReport = new BackupReport
            {
                BackupId = report_vm.BackupId,
                BackupConfigurationId = report_vm.BackupConfigurationId,
                BackupConfigurationName = report_vm.BackupConfigurationName,
                BackupConfigurationIsDeleted = report_vm.BackupConfigurationIsDeleted,
                CurrentState = (Backup.BackupState)Enum.Parse(typeof(Backup.BackupState), report_vm.State),
                StartedTime = report_vm.StartTime,
                EndedTime = report_vm.CompletedTime,
                SnapshotId = report_vm.SnapshotId,
                TotalErrors = report_vm.NumErrors,
                ReasonCode = (AgentErrorCode)Enum.Parse(typeof(AgentErrorCode), report_vm.Reason),
                Diagnostics = report_vm.Diagnostics,
            };

            return backupReport;
        }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="reportViewmodel">The viewmodel that represents a backup report</param>
        /// <returns>The backup object translated from the viewmodel</returns>
        public static explicit operator Backup(ShowBackupReportViewModel reportViewmodel)
        {
            // Builds a Backup from the report's identifiers, configuration name, state and
            // snapshot only. State.ToString() returns the same string, so a null State throws
            // NullReferenceException before Enum.Parse runs, and an unknown name throws as in the
            // BackupReport conversion.
            var backup = new Backup
                             {
                                 ID = reportViewmodel.BackupId,
                                 BackupConfigurationId = reportViewmodel.BackupConfigurationId,
                                 BackupConfigurationName = reportViewmodel.BackupConfigurationName,
                                 CurrentState = (Backup.BackupState)
                                Enum.Parse(typeof(Backup.BackupState), reportViewmodel.State.ToString()),
                                 SnapshotId = reportViewmodel.SnapshotId,
                             };

            return backup;
        }
    }
}
