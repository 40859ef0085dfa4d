/*
 * Holds one error row of a restore report, linked to its restore summary by id. ListIndex,
 * ErrorType and ExceptionCode are plain Int32 values with no validation.
 */
using System;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.Models.Restores
{
    public class RestoreReportErrorList : BaseModel
    {
        /// <summary>
        /// The  ID of the restore object
        /// </summary>
        public Int32 RestoreSummaryID { get; set; }

        public Int32 ListIndex { get; set; }

        public Int32 ErrorType { get; set; }
        
        public string ErrorDesc { get; set; }

        public string ExceptionDesc { get; set; }

        public string ExceptionDetails { get; set; }

        public Int32 ExceptionCode { get; set; }

        public string Path { get; set; }


    }
}
