/*
 * Reports build and status details together with the health of the subsystems it depends on.
 * Health holds status, machine name, and build version, commit and date as strings, plus a list of
 * CriticalDashboardModel entries. RUOKResponse holds a current and a last state, each with its own
 * timestamp and message, as public fields.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Dorrevio.Net.Models.Dashboard;

namespace Dorrevio.Net.Models.Health
{
    /// <summary>
    /// Used on About Page & WCF Service to display BuildInformation
    /// </summary>
    public class Health
    {
        #region Status
        private string _status;
        public string Status
        {
            get { return this._status; }
            set { this._status = value; }
        }
        #endregion

        #region MachineName
        private string _machineName;
        public string MachineName
        {
            get { return this._machineName; }
            set { this._machineName = value; }
        }
        #endregion

        #region BuildVersion
        private string _buildVersion;
        public string BuildVersion
        {
            get { return this._buildVersion; }
            set { this._buildVersion = value; }
        }
        #endregion

        #region BuildCommit
        private string _buildCommit;
        public string BuildCommit
        {
            get { return this._buildCommit; }
            set { this._buildCommit = value; }
        }
        #endregion

        #region BuildDate
        private string _buildDate;
        public string BuildDate
        {
            get { return this._buildDate; }
            set { this._buildDate = value; }
        }
        #endregion

        #region List of Dependent Subsystems
        /// <summary>
        /// The constructor sets an empty list, so a new Health reports no subsystems instead of
        /// null. As a public field, though, any caller can replace it, including with null.
        /// </summary>
        public List<CriticalDashboardModel> SystemStatus;
        #endregion

        public Health()
        {
            this.SystemStatus = new List<CriticalDashboardModel>();
        }
    }

    [Serializable]
    public class RUOKResponse
    {
        public string state;
        public long timestamp;
        public string msg;
        public string laststate;
        public long laststatetimestamp;
        public string lastmsg;
    }
}
