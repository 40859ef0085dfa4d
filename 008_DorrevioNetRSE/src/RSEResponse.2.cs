using System.Collections.Generic;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Property names are lower case to match the field names in the server's JSON.
    /// </summary>
    public class RSEResponse
    {
        /// <summary>
        /// The channel from which the events were retrieved.
        /// </summary>
        public string channel { get; set; }

        /// <summary>
        /// List of RSE events returned.
        /// </summary>
        public List<RSEResponseEvent> events { get; set; }
    }
}
