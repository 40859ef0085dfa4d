/*
 * Represents one error entry of a backup report for display and is built from a
 * BackupReportErrorList model entry. The explicit conversion copies all eight members unchanged,
 * including ErrorType and ExceptionCode as plain integers, and ShowBackupReportViewModel applies
 * it to each entry of a report's error list. No conversion back to the model is defined here.
 */
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Backup report error
    /// </summary>
    public class ShowBackupReportError
    {
        /// <summary>
        /// Gets or sets the backup report ID.
        /// </summary>
        /// <value>
        /// The backup report ID.
        /// </value>
        public int BackupReportID { get; set; }

        /// <summary>
        /// Gets or sets the index of the list.
        /// </summary>
        /// <value>
        /// The index of the list.
        /// </value>
        public int ListIndex { get; set; }

        /// <summary>
        /// Gets or sets the type of the error.
        /// </summary>
        /// <value>
        /// The type of the error.
        /// </value>
        public int ErrorType { get; set; }

        /// <summary>
        /// Gets or sets the error desc.
        /// </summary>
        /// <value>
        /// The error desc.
        /// </value>
        public string ErrorDesc { get; set; }

        /// <summary>
        /// Gets or sets the exception desc.
        /// </summary>
        /// <value>
        /// The exception desc.
        /// </value>
        public string ExceptionDesc { get; set; }

        /// <summary>
        /// Gets or sets the exception details.
        /// </summary>
        /// <value>
        /// The exception details.
        /// </value>
        public string ExceptionDetails { get; set; }

        /// <summary>
        /// Gets or sets the exception code.
        /// </summary>
        /// <value>
        /// The exception code.
        /// </value>
        public int ExceptionCode { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Converts the model to viewmodel
        /// </summary>
        /// <param name="berl">The backup report error model.</param>
        /// <returns>the viewmodel version of the a backup report error</returns>
        public static explicit operator ShowBackupReportError(BackupReportErrorList berl)
        {
            // A null entry throws NullReferenceException on the first member read; BackupReportID
            // and ListIndex keep the model's values, so each entry's report and position travel
            // with it as data as well as through list order.
            return new ShowBackupReportError
            {
                ErrorType = berl.ErrorType,
                ErrorDesc = berl.ErrorDesc,
                ExceptionCode = berl.ExceptionCode,
                ExceptionDesc = berl.ExceptionDesc,
                ExceptionDetails = berl.ExceptionDetails,
                ListIndex = berl.ListIndex,
                Path = berl.Path,
                BackupReportID = berl.BackupReportID
            };
        }
    }
}
