/*
 * Turns a LogFile into a display entry through an implicit conversion.
 */
namespace Dorrevio.Net.ViewModels.Agent
{
    using Dorrevio.Net.Models;

    public class LogFileViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds LUD formatted as two-digit day, abbreviated month name, year, 24-hour time and an
        /// AM/PM designator, all in the current culture.
        /// </summary>
        public string DisplayName;

        public string FilePath;

        public string CurrentState;

        public static implicit operator LogFileViewModel(LogFile logFile)
        {
            return new LogFileViewModel()
            {
                DisplayName = logFile.LUD.ToString("dd MMM yyyy HH:mm tt"),
                CurrentState = logFile.CurrentState.ToString(),
                FilePath = logFile.TempUrl
            };
        }
    }
}
