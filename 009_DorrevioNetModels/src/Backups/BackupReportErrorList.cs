/*
 * One error row of a backup report, linked to it by BackupReportID and ordered within it by
 * ListIndex, with error and exception text, code and path.
 */
namespace Dorrevio.Net.Models.Backups
{
    public class BackupReportErrorList : BaseModel
    {
        public int BackupReportID { get; set; }

        public int ListIndex { get; set; }

        public int ErrorType { get; set; }

        public string ErrorDesc { get; set; }
        
        public string ExceptionDesc { get; set; }

        public string ExceptionDetails { get; set; }

        public int ExceptionCode { get; set; }

        public string Path { get; set; }
    }
}
