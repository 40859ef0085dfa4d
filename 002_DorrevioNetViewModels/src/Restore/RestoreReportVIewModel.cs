using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


namespace Dorrevio.Net.ViewModels.Restore
{
    /// <summary>
    /// Completion report posted by an agent, mapped to a stored RestoreReport. Only states 3, 4 or
    /// 5 are accepted.
    /// </summary>
    public class RestoreReportViewModel : ViewModelBase
    {
        /// <summary>
        /// restore ID
        /// </summary>
        [Required]
        public int RestoreID { get; set; }

        /// <summary>
        /// resport started time
        /// </summary>
        [Required]
        public DateTime StartedTime { get; set; }

        /// <summary>
        /// report ended time
        /// </summary>
        [Required]
        public DateTime EndedTime { get; set; }

        /// <summary>
        /// number of files restored
        /// </summary>
        [Required]
        public int TotalFilesRestored { get; set; }

        /// <summary>
        /// number of bytes restored
        /// </summary>
        [Required]
        public long TotalBytesRestored { get; set; }

        /// <summary>
        /// current status
        /// </summary>
        [Required]
        [RegularExpression("3|4|5", ErrorMessage = "Current State must be a valid report state (3, 4, 5)")]
        public int CurrentState { get; set; }

        /// <summary>
        /// errors for a restore report
        /// </summary>
        public RestoreReportErrorsViewModel Errors { get; set; }

        /// <summary>
        /// map viewmodel to model 
        /// </summary>
        /// <param name="report">view model</param>
        public static explicit operator Dorrevio.Net.Models.Restores.RestoreReport(RestoreReportViewModel report)
        {
            // map into the model
            var restoreReport = new Dorrevio.Net.Models.Restores.RestoreReport();
            restoreReport.RestoreId = report.RestoreID;
            restoreReport.StartedTime = report.StartedTime;
            restoreReport.EndedTime = report.EndedTime;
            restoreReport.CurrentState = (Models.Restores.RestoreState)report.CurrentState;
            // The file count widens from int to long without loss.
            restoreReport.NumFilesRestored = (long)report.TotalFilesRestored;
            restoreReport.NumBytesRestored = report.TotalBytesRestored;
            // With no Errors block, the count is 0, the reason code is 0 and diagnostics are
            // empty.
            restoreReport.NumErrors = report.Errors != null ? report.Errors.Count : 0;
            // The reason code is parsed case-insensitively by name or number. An unknown or null
            // value throws rather than failing validation.
            restoreReport.ReasonCode = report.Errors != null ? (Dorrevio.Net.Models.AgentErrorCode)Enum.Parse(typeof(Dorrevio.Net.Models.AgentErrorCode), report.Errors.ReasonCode, true) : 0;
            restoreReport.Diagnostics = report.Errors != null && report.Errors.Diagnostics != null ? report.Errors.Diagnostics : "";

            // ErrorList is always non-null, even when the agent sent no errors.
            restoreReport.ErrorList = new List<Models.Restores.RestoreReportErrorList>();
            if (report.Errors != null && report.Errors.List != null)
            {
                foreach (var l in report.Errors.List)
                {
                    var errorList = new Models.Restores.RestoreReportErrorList();
                    errorList.ListIndex = l.Index;
                    errorList.ErrorType = l.ErrorType;
                    errorList.Path = l.Path;
                    // Exception fields stay at their defaults when an entry has no exception.
                    if (l.Exception != null)
                    {
                        errorList.ExceptionDesc = l.Exception.Description;
                        errorList.ExceptionDetails = l.Exception.Details;
                        errorList.ExceptionCode = l.Exception.ExCode;
                    }

                    // add resport to restore
                    restoreReport.ErrorList.Add(errorList);
                }
            }

            return restoreReport;
        }        
    }

    /// <summary>
    /// restore errors view model
    /// </summary>
    public class RestoreReportErrorsViewModel
    {
        /// <summary>
        /// number of errors
        /// </summary>
        [Required]
        public int Count { get; set; }

        /// <summary>
        /// reason code
        /// </summary>
        [Required]
        public string ReasonCode { get; set; }

        /// <summary>
        /// reason diagnotics
        /// </summary>
        [Required]
        public string Diagnostics { get; set; }

        /// <summary>
        /// error list
        /// </summary>
        public List<List> List { get; set; }
    }

    /// <summary>
    /// exception
    /// </summary>
    public class Exception
    {
        /// <summary>
        /// exception description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// exceptio details
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// exception code
        /// </summary>
        public int ExCode { get; set; }
    }

    /// <summary>
    /// error listing
    /// </summary>
    public class List
    {
        /// <summary>
        /// error type
        /// </summary>
        public int ErrorType { get; set; }

        /// <summary>
        /// exception
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// error index
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// erroring path
        /// </summary>
        public string Path { get; set; }
    }
}
