using Dorrevio.Net.Models.DorrevioSystem;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models
{
    /// <summary>
    /// Links an uploaded agent log to a request and an agent. TempUrl is the download link for the
    /// file.
    /// </summary>
    public class LogFile : BaseModel
    {
        #region RequestId
        private string requestId;
        /// <summary>
        /// Gets or sets the Request Id.
        /// </summary>
        public string RequestId
        {
            get { return this.requestId; }
            set { this.requestId = value; }
        }
        #endregion

        #region MachineAgentId
        private int machineAgentId;
        /// <summary>
        /// Gets or sets the machine agent id.
        /// </summary>
        public int MachineAgentId
        {
            get { return this.machineAgentId; }
            set { this.machineAgentId = value; }
        }
        #endregion

        #region FileName
        private string fileName;
        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
            set { this.fileName = value; }
        }
        #endregion

        #region TempUrl
        private string tempUrl;
        /// <summary>
        /// Gets or sets the Temp Url to download the File.
        /// </summary>
        public string TempUrl
        {
            get { return this.tempUrl; }
            set { this.tempUrl = value; }
        }
        #endregion

        #region State
        private AgentLogUploadState currentState;
        /// <summary>
        /// Gets or sets the current upload state.
        /// </summary>
        public AgentLogUploadState CurrentState
        {
            get { return this.currentState; }
            set { this.currentState = value; }
        }
        #endregion

    }
}
