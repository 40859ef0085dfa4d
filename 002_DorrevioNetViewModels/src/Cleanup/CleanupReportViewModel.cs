/*
 * Receives a cleanup result for a machine and converts it implicitly into a stored CleanupReport.
 * The result carries a state, byte counts, start and end times, purged snapshot ids and an
 * optional error block. The nested types follow the shape of the incoming data: one errors object
 * whose list entries each hold an index, an error type, a path and an optional exception. The
 * conversion flattens each entry and its exception into one stored error row.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Cleanup
{
    public class CleanupReportErrorsViewModel
    {
        public int Count { get; set; }
        public string ReasonCode { get; set; }
        public string Diagnostics { get; set; }
        public List<List> List { get; set; }
    }
    public class CleanupReportViewModel : ViewModelBase
    {
        [Required]
        public int CleanupReportId { get; set; }
        [Required]
        [Range(1, 6, ErrorMessage = "Please enter a valid clean up state")]
        public int CleanUpStateId { get; set; }
        public String Reason { get; set; }
        [Required]        
        public Int64 FileBytesBefore { get; set; }
        [Required]        
        public Int64 FileBytesAfter { get; set; }
        public Int64 ProtectedBytes { get; set; }
        [Required]        
        public DateTime StartedTime { get; set; }
        [Required]
        public DateTime EndedTime { get; set; }
        public CleanupReportErrorsViewModel Errors { get; set; }
        public int[] PurgedSnapshotIds { get; set; }


        public static implicit operator CleanupReport(CleanupReportViewModel vm)
        {
            CleanupReport e = new CleanupReport();
            e.CleanupReportId = vm.CleanupReportId;
            // Enum.Parse on a numeric string returns that value even when no member has it, so the
            // Range check on CleanUpStateId is what limits the state to 1 through 6.
            e.CleanupState = (CleanupReport.CleanupStates)Enum.Parse(typeof(CleanupReport.CleanupStates), vm.CleanUpStateId.ToString());
            e.Reason = vm.Reason;
            e.FileBytesBefore = vm.FileBytesBefore;
            e.FileBytesAfter = vm.FileBytesAfter;
            e.ProtectedBytes = vm.ProtectedBytes;
            e.StartedTime = vm.StartedTime;
            e.EndedTime = vm.EndedTime;
            e.PurgedSnapshotIds = vm.PurgedSnapshotIds;
            
            // With no error block the diagnostics become an empty string, not null; Count and
            // ReasonCode are never stored.
            e.Diagnostics = vm.Errors != null ? vm.Errors.Diagnostics : string.Empty;
            // ErrorList is always a new list, empty when no entries arrive, so readers of the
            // report need no null check.
            e.ErrorList = new List<CleanupReportErrorList>();
            if (vm.Errors != null) {
                if (vm.Errors.List != null)
                {
                    foreach (var msg in vm.Errors.List) 
                    {
                        CleanupReportErrorList cList = new CleanupReportErrorList();
                        cList.ListIndex = msg.Index;
                        cList.ErrorType = msg.ErrorType;
                        cList.Path = msg.Path;
                        // An entry without an exception leaves the description, details and code
                        // at their defaults.
                        if (msg.Exception != null)
                        {
                            cList.ExceptionDesc = msg.Exception.Description;
                            cList.ExceptionDetails = msg.Exception.Details;
                            cList.ExceptionCode = msg.Exception.ExCode;
                        }
                    
                        e.ErrorList.Add(cList);
                    }                
                }
            }

            return e;
        }
    }

    /// <summary>
    /// Inside this namespace the name Exception refers to this class, not to System.Exception.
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
