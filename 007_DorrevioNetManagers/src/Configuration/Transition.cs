using System;

namespace Dorrevio.Net.Managers.Configuration
{
    /// <summary>
    /// time zone transition
    /// </summary>
    public class Transition
    {

        #region Properties

        /// <summary>
        /// transition start
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// transition end
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// offset (in minutes!)
        /// </summary>
        public double Offset { get; set; }

        /// <summary>
        /// tz name
        /// </summary>
        public string TimeZoneName { get; set; }
        #endregion
    }
}
