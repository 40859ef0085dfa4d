/*
 * Receives a finished restore report from an agent and converts it to the domain RestoreReport.
 * The optional Errors block supplies the error count, a reason code parsed by name, diagnostics
 * text and a list of per-item entries. Each entry is copied into a RestoreReportErrorList row.
 */
using Dorrevio.Net.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


namespace Dorrevio.Net.ViewModels.Restore
{
    public class RestoreReportViewModel: ViewModelBase
    {
        [Required]
        public int RestoreID { get; set; }
        
        [Required]
        public DateTime StartedTime { get; set; }
        
        [Required]
        public DateTime EndedTime { get; set; }
        
        [Required]
        public int TotalFilesRestored { get; set; }
        
        [Required]
        public long TotalBytesRestored { get; set; }
        
        /// <summary>
        /// RegularExpressionAttribute must match the whole text of the number, so only 3, 4 or 5
        /// pass and 34 fails.
        /// </summary>
        [Required]
        [RegularExpression("3|4|5", ErrorMessage = "Current State must be a valid report state (3, 4, 5)")]
        public int CurrentState { get; set; }
        
        public RestoreReportErrorsViewModel Errors { get; set; }

        public static explicit operator Dorrevio.Net.Models.Restores.RestoreReport(RestoreReportViewModel report)
        {
            Dorrevio.Net.Models.Restores.RestoreReport restoreReport = new Models.Restores.RestoreReport();
            restoreReport.RestoreId = report.RestoreID;
            restoreReport.StartedTime = report.StartedTime;
            restoreReport.EndedTime = report.EndedTime;
            restoreReport.CurrentState = (Models.Restores.RestoreState)report.CurrentState;
            restoreReport.NumFilesRestored = report.TotalFilesRestored;
            restoreReport.NumBytesRestored = report.TotalBytesRestored;
            // The count comes from Errors.Count as sent, not from the list, so Count 3 with two
            // entries gives NumErrors 3 and two rows.
            restoreReport.NumErrors = (report.Errors != null ? report.Errors.Count: 0);
            // The reason code is parsed ignoring case; Enum.Parse throws on a null or unknown
            // name, and with no Errors block the code is 0.
            restoreReport.ReasonCode = (report.Errors != null ? (AgentErrorCode)Enum.Parse(typeof(AgentErrorCode), report.Errors.ReasonCode, true) : 0);
            restoreReport.Diagnostics = report.Errors != null && report.Errors.Diagnostics != null ? report.Errors.Diagnostics : "";
            // ErrorList is created even when there are no errors, so readers get an empty list
            // instead of null.
            restoreReport.ErrorList = new List<Dorrevio.Net.Models.Restores.RestoreReportErrorList>();
            if(report.Errors != null && report.Errors.List != null)
            {
                foreach (var item in report.Errors.List)
                {
                    var error = new Models.Restores.RestoreReportErrorList();
                    error.ListIndex = item.Index;
                    error.ErrorType = item.ErrorType;
                    error.Path = item.Path;
                    
                    // Without an exception entry, the three exception fields keep their defaults.
                    if(item.Exception != null)
                    {
                        error.ExceptionDesc = item.Exception.Description;
                        error.ExceptionDetails = item.Exception.Details;
                        error.ExceptionCode = item.Exception.ExCode;
                    }

                    restoreReport.ErrorList.Add(error);
                }
            }

            return restoreReport;
        }
    }

public class RestoreReportErrorsViewModel
{
    [Required]
    public int Count { get; set; }

    [Required]
    public string ReasonCode { get; set; }

    [Required]
    public string Diagnostics { get; set; }

    public List<List> List { get; set; }
}

/// <summary>
/// Inside this namespace the name Exception resolves to this class rather than System.Exception.
/// </summary>
public class Exception
{
    public string Description { get; set; }

    public string Details { get; set; }

    public int ExCode { get; set; }
}

public class List
{
    public int ErrorType { get; set; }

    public Exception Exception { get; set; }

    public int Index { get; set; }

    public string Path { get; set; }
}
}
