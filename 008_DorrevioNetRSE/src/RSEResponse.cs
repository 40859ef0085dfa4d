/*
 * Describes the JSON shape of a polled batch from the event service: a channel name and a list of
 * events. Each event wraps an RSEResponseData, and RSEManager filters on its Event and RequestId.
 */
using System;
using System.Collections.Generic;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.RSE
{
    public class RSEResponse
    {
        public string channel { get; set; }
        public List<RSEResponseEvent> events { get; set; }
    }

    public class RSEResponseEvent
    {
        public long id { get; set; }
        public string user_agent { get; set; }
        public DateTime created_at { get; set; }
        /// <summary>
        /// Computed on each read from the data center of this API instance, not taken from the
        /// reply; returns an empty string when none is known.
        /// </summary>
        public string Datacenter
        {
            get 
            {
                return DorrevioUtil.GetDataCenterOfAPIInstance().HasValue ?  DorrevioUtil.GetDataCenterOfAPIInstance().Value.ToString() : string.Empty; 
            }
            
        }
        public long age { get; set; }
        public RSEResponseData data { get; set; }

        public RSEResponseEvent()
        {
            data = new RSEResponseData();
        }
    }

    public class RSEResponseData
    {
        public string Event { get; set; }
        public int MachineAgentId { get; set; }
        public string RequestId { get; set; }
        public bool Succeeded { get; set; }
        public object Data { get; set; }
    }
}
