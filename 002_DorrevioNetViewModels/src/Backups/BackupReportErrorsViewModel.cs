/*
 * Plain nested classes for a backup report's errors: a count, a reason code and diagnostics, then
 * per-path entries that may carry an exception.
 */
using Dorrevio.Net.ViewModels;
using System.Collections.Generic;

namespace Dorrevio.Net.ViewModels.Backups
{
    public class BackupReportErrorsViewModel
    {
		public int Count { get; set; }

		public string ReasonCode { get; set; }

		public string Diagnostics { get; set; }

		public List<List> List { get; set; }
    }

	/// <summary>
	/// Inside this namespace the simple name Exception means this class, not System.Exception.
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
