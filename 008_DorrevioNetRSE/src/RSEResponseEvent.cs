using System;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Lower-case names match the server's JSON; Datacenter has no setter and is never read from
    /// the response.
    /// </summary>
    public class RSEResponseEvent
    {
        /// <summary>
        /// ID of the event.
        /// </summary>
        public long id { get; set; }

        /// <summary>
        /// User agent of the instance that submitted the event.
        /// </summary>
        public string user_agent { get; set; }

        /// <summary>
        /// Timestamp of the event.
        /// </summary>
        public DateTime created_at { get; set; }

        /// <summary>
        /// The data center of the API instance.
        /// </summary>
        public string Datacenter
        {
            get
            {
                // Datacenter comes from this API instance, not from the event; it is an empty
                // string when no value is available.
                return DorrevioUtil.GetDataCenterOfAPIInstance().HasValue ? DorrevioUtil.GetDataCenterOfAPIInstance().Value.ToString() : String.Empty;
            }
        }

        /// <summary>
        /// Seconds since the event was received, as computed by the RSE server.
        /// </summary>
        public long age { get; set; }

        /// <summary>
        /// Event parameters.
        /// </summary>
        public RSEResponseData data { get; set; }

        /// <summary>
        /// Starts data as an empty object, so data.Event can be read even when the JSON has no data
        /// field. A JSON null would still replace it.
        /// </summary>
        public RSEResponseEvent()
        {
            data = new RSEResponseData();
        }
    }
}
