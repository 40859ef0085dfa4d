/*
 * Defines a required request id for an upload, and a display row for a log file built implicitly
 * from a LogFile.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Agent
{
	public class LogUploadViewModel : ViewModelBase
	{
		#region Property: RequestId

		[ Required]
		public string RequestId { get; set; }

		#endregion
	}

	public class LogFileViewModel : ViewModelBase
	{
		#region Properties

		public string DisplayName;

		public string FilePath;

		public string CurrentState;

		#endregion

		public static implicit operator LogFileViewModel(Models.LogFile logFile)
		{
			// The time stamp is shown with 24-hour hours plus an AM/PM designator, and the month
			// name and designator follow the current culture.
			return new LogFileViewModel
			{
				DisplayName = logFile.LUD.ToString("dd MMM yyyy HH:mm tt"),
				CurrentState = logFile.CurrentState.ToString(),
				FilePath = logFile.TempUrl
			};
		}
	}
}
