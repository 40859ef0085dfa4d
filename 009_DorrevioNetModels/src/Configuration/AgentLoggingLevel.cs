namespace Dorrevio.Net.Models.Configuration
{
    public class AgentLoggingLevel : BaseModel
    {
        public int MachineAgentID { get; set; }

        public LoggingLevel TheLoggingLevel { get; set; }

        /// <summary>
        /// Higher numbers log more: Fatal (1) logs least and All (7) logs everything.
        /// </summary>
        public enum LoggingLevel
        {
            /// <summary>
            /// Logs the least data
            /// </summary>
            Fatal = 1,
            Error = 2,
            Warn = 3,
            Info = 4,
            Debug = 5,
            Trace = 6,
            /// <summary>
            /// Logs all available data
            /// </summary>
            All = 7
        }
    }
}
